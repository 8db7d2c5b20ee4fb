// Stand-in for the update server that the providers talk to. It answers on 127.0.0.1 from a data
// folder: packages/<platform>.xml, manifests/<installerId>.xml and files/<name>; it keeps the
// posted status documents under status/ and the uploaded log files under logs/. Sessions live in
// memory, so a new server knows none of the old session cookies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Workload.Stubs
{
    public class Server
    {
        const string SoapEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
        const string ServiceNamespace = "http://tempuri.org/";

        readonly string m_Data;
        readonly HttpListener m_Listener = new HttpListener();
        readonly HashSet<string> m_Sessions = new HashSet<string>();
        Thread m_Thread;

        public Server(string dataFolder, int port)
        {
            m_Data = Path.GetFullPath(dataFolder);
            m_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Server.exe <data folder> <port>");
                Environment.Exit(2);
            }
            new Server(args[0], int.Parse(args[1])).Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_Listener.Start();
            m_Thread = new Thread(Serve) { IsBackground = true };
            m_Thread.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
            m_Thread.Join();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;    // the listener was closed
                }
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(context.Request.Url + ": " + e.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.TrimStart('/');

            if (request.HttpMethod == "POST" && request.Headers["SOAPAction"] != null)
            {
                AnswerSoap(request, response);
            }
            else if (request.HttpMethod == "POST" && path == "login")
            {
                Login(request, response);
            }
            else if (path.StartsWith("files/"))
            {
                SendFile(request, response, Path.Combine(m_Data, "files", Path.GetFileName(path)));
            }
            else if (!m_Sessions.Contains(request.Cookies["session"] == null ? "" : request.Cookies["session"].Value))
            {
                response.StatusCode = 401;
            }
            else if (path == "packages")
            {
                SendText(response, Path.Combine(m_Data, "packages", request.QueryString["platform"] + ".xml"));
            }
            else if (path == "manifests" && request.Headers["ProductID"] != null && request.Headers["ProductVersion"] != null)
            {
                SendText(response, Path.Combine(m_Data, "manifests", request.QueryString["installerId"] + ".xml"));
            }
            else if (request.HttpMethod == "POST" && path == "status")
            {
                string folder = Directory.CreateDirectory(Path.Combine(m_Data, "status")).FullName;
                File.WriteAllBytes(Path.Combine(folder, (Directory.GetFiles(folder).Length + 1) + ".xml"), ReadBody(request));
            }
            else if (request.HttpMethod == "POST" && path == "log")
            {
                KeepUpload(request, response);
            }
            else
            {
                response.StatusCode = 400;
            }
        }

        void Login(HttpListenerRequest request, HttpListenerResponse response)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(request.InputStream);
            }
            catch (XmlException)
            {
            }
            if (doc.DocumentElement == null || doc.DocumentElement.Name != "login")
            {
                response.StatusCode = 400;
                return;
            }
            string session = Guid.NewGuid().ToString("N");
            m_Sessions.Add(session);
            response.AppendHeader("Set-Cookie", "session=" + session + "; Path=/");
        }

        static void SendText(HttpListenerResponse response, string file)
        {
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            response.ContentType = "application/xml";
            byte[] body = File.ReadAllBytes(file);
            response.OutputStream.Write(body, 0, body.Length);
        }

        // The whole file, or the one range "bytes=a-b" (b may be left out) that the request names.
        static void SendFile(HttpListenerRequest request, HttpListenerResponse response, string file)
        {
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            byte[] body = File.ReadAllBytes(file);
            long start = 0, end = body.Length - 1;
            string range = request.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                string[] bounds = range.Substring("bytes=".Length).Split('-');
                start = long.Parse(bounds[0]);
                if (bounds[1].Length > 0)
                {
                    end = Math.Min(end, long.Parse(bounds[1]));
                }
                if (start >= body.Length)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + body.Length);
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + body.Length);
            }
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = end - start + 1;
            response.OutputStream.Write(body, (int)start, (int)(end - start + 1));
        }

        // The multipart/form-data body of WebClient.UploadFile: one part with a file name.
        void KeepUpload(HttpListenerRequest request, HttpListenerResponse response)
        {
            string contentType = request.ContentType ?? "";
            int at = contentType.IndexOf("boundary=");
            byte[] body = ReadBody(request);
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(body);    // one char a byte
            int name = text.IndexOf("filename=\"");
            int content = text.IndexOf("\r\n\r\n");
            if (at < 0 || name < 0 || content < 0)
            {
                response.StatusCode = 400;
                return;
            }
            string fileName = text.Substring(name + 10, text.IndexOf('"', name + 10) - name - 10);
            int finish = text.IndexOf("\r\n--" + contentType.Substring(at + 9), content);
            string folder = Directory.CreateDirectory(Path.Combine(m_Data, "logs")).FullName;
            using (FileStream fs = File.Create(Path.Combine(folder, Path.GetFileName(fileName))))
            {
                fs.Write(body, content + 4, finish - content - 4);
            }
        }

        // SOAP 1.1, document/literal: GetWorkload(user, domain, machine, os, lang) and
        // GetManifest(productID, version, guid); a missing file answers a fault.
        void AnswerSoap(HttpListenerRequest request, HttpListenerResponse response)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(request.InputStream);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("soap", SoapEnvelope);
            ns.AddNamespace("w", ServiceNamespace);
            XmlElement call = (XmlElement)doc.SelectSingleNode("/soap:Envelope/soap:Body/*", ns);

            string file = null;
            if (call.LocalName == "GetWorkload")
            {
                file = Path.Combine(m_Data, "packages", call.SelectSingleNode("w:os", ns).InnerText + ".xml");
            }
            else if (call.LocalName == "GetManifest")
            {
                file = Path.Combine(m_Data, "manifests", call.SelectSingleNode("w:guid", ns).InnerText + ".xml");
            }

            StringBuilder answer = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(answer, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("soap", "Envelope", SoapEnvelope);
                w.WriteStartElement("soap", "Body", SoapEnvelope);
                if (file != null && File.Exists(file))
                {
                    w.WriteStartElement(call.LocalName + "Response", ServiceNamespace);
                    w.WriteElementString(call.LocalName + "Result", ServiceNamespace, File.ReadAllText(file));
                    w.WriteEndElement();
                }
                else
                {
                    response.StatusCode = 500;
                    w.WriteStartElement("soap", "Fault", SoapEnvelope);
                    w.WriteElementString("faultcode", "soap:Server");
                    w.WriteElementString("faultstring", file == null ? "Unknown operation " + call.LocalName : "No such file: " + Path.GetFileName(file));
                    w.WriteEndElement();
                }
            }
            response.ContentType = "text/xml; charset=utf-8";
            byte[] body = new UTF8Encoding(false).GetBytes(answer.ToString());
            response.OutputStream.Write(body, 0, body.Length);
        }

        static byte[] ReadBody(HttpListenerRequest request)
        {
            using (MemoryStream m = new MemoryStream())
            {
                request.InputStream.CopyTo(m);
                return m.ToArray();
            }
        }
    }
}
