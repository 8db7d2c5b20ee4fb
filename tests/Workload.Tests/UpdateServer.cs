using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Workload.Stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Workload.Tests
{
    /// <summary>
    /// The stand-in update server on a free loopback port, over a data folder that it makes: one
    /// platform's package list, one manifest and an installer of more than one 4 MB range.
    /// </summary>
    sealed class UpdateServer : IDisposable
    {
        public const string Guid = "0d6f3c52-8b1e-4a7c-9e25-6f4a1b3c7d80";
        public const string Packages = "<packages><package installerId=\"" + Guid + "\" /></packages>";
        public const string Manifest = "<manifest installerId=\"" + Guid + "\" />";
        public const string Notes = "Release notes";

        public readonly string Data = Path.Combine(Path.GetTempPath(), "WorkloadTests-" + System.Guid.NewGuid().ToString("N"));
        public readonly byte[] Installer = new byte[4194304 + 5000];
        readonly int m_Port;
        Server m_Server;

        public UpdateServer()
        {
            Directory.CreateDirectory(Path.Combine(Data, "packages"));
            Directory.CreateDirectory(Path.Combine(Data, "manifests"));
            Directory.CreateDirectory(Path.Combine(Data, "files"));
            File.WriteAllText(Path.Combine(Data, "packages", "windows.xml"), Packages);
            File.WriteAllText(Path.Combine(Data, "manifests", Guid + ".xml"), Manifest);
            new Random(7).NextBytes(Installer);
            File.WriteAllBytes(Path.Combine(Data, "files", "setup.msi"), Installer);
            File.WriteAllText(Path.Combine(Data, "files", "notes.txt"), Notes);

            m_Port = FreePort();
            Restart();
        }

        /// <summary>A loopback port that no listener holds now.</summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + m_Port + "/"; }
        }

        /// <summary>A provider of the type, with Url and credentials set.</summary>
        public IProvider Provider(string type)
        {
            IProvider provider = Workload.Provider.GetProvider(type);
            provider.Url = Url;
            provider.SetCredentials("token", "DOMAIN", "machine", "windows", "en");
            return provider;
        }

        /// <summary>A new server on the same port and data: it knows no session of the old one.</summary>
        public void Restart()
        {
            if (m_Server != null)
            {
                m_Server.Stop();
            }
            m_Server = new Server(Data, m_Port);
            m_Server.Start();
        }

        public void Dispose()
        {
            m_Server.Stop();
            Directory.Delete(Data, true);
        }
    }
}
