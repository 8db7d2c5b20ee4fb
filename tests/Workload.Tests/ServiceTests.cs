/*
 * These tests run each provider call against an UpdateServer and check both what comes back and
 * what the server stored in its data folder. Most of them then check the failure: a refused
 * connection, a reply that is not OK, a lost session, or a refused argument. Theories run the same
 * check for the http and soap providers. UpdateServer supplies the expected package list,
 * manifest, installer bytes and notes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Workload.Tests
{
    public class ServiceTests
    {
        [Theory]
        [InlineData("http")]
        [InlineData("soap")]
        public void GetWorkloadGivesThePlatformsPackageList(string type)
        {
            using (UpdateServer server = new UpdateServer())
            {
                Assert.Equal(UpdateServer.Packages, server.Provider(type).GetWorkload(true));
            }
        }

        [Fact]
        public void GetWorkloadPassesOnAReplyThatIsNotOK()
        {
            string url = "http://127.0.0.1:" + UpdateServer.FreePort() + "/";
            using (HttpListener listener = new HttpListener())
            {
                // Signs any login in, and answers every other request with 204 No Content.
                listener.Prefixes.Add(url);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = listener.GetContext();
                            // The login gets 200, so the sign-in succeeds. The package list then
                            // gets 204, which the provider must not take as success even though it
                            // is 2xx.
                            context.Response.StatusCode = context.Request.Url.AbsolutePath == "/login" ? 200 : 204;
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // the listener was closed
                    }
                }) { IsBackground = true }.Start();
                IProvider provider = Provider.GetProvider("http");
                provider.Url = url;
                provider.SetCredentials("token", "DOMAIN", "machine", "windows", "en");

                WebException e = Assert.Throws<WebException>(() => provider.GetWorkload(true));
                // The message names the status, here HttpStatusCode.NoContent.
                Assert.Contains("NoContent", e.Message);
            }
        }

        [Theory]
        [InlineData("http")]
        [InlineData("soap")]
        public void GetManifestGivesTheInstallersManifest(string type)
        {
            using (UpdateServer server = new UpdateServer())
            {
                Assert.Equal(UpdateServer.Manifest, server.Provider(type).GetManifest("Viewer", "1.2.0", UpdateServer.Guid));
            }
        }

        [Fact]
        public void SoapClientAnswersThroughItsCompletedEvents()
        {
            using (UpdateServer server = new UpdateServer())
            {
                // This test uses the generated SOAP client directly, without a provider.
                WorkloadService.Workload client = new WorkloadService.Workload { Url = server.Url };
                // The calls run one after another, so each WaitOne is paired with exactly one
                // completion. If the server does not answer, the 10-second timeout fails the test.
                AutoResetEvent done = new AutoResetEvent(false);
                string workload = null, manifest = null;
                client.GetWorkloadCompleted += (s, e) => { workload = e.Result; done.Set(); };
                client.GetManifestCompleted += (s, e) => { manifest = e.Result; done.Set(); };

                client.GetWorkloadAsync("token", "DOMAIN", "machine", "windows", "en");
                Assert.True(done.WaitOne(10000));
                client.GetManifestAsync("Viewer", "1.2.0", UpdateServer.Guid);
                Assert.True(done.WaitOne(10000));

                Assert.Equal(UpdateServer.Packages, workload);
                Assert.Equal(UpdateServer.Manifest, manifest);
            }
        }

        [Fact]
        public void SetStatusPostsTheInstallerEntries()
        {
            IProvider provider;
            using (UpdateServer server = new UpdateServer())
            {
                provider = server.Provider("http");
                provider.SetStatus(NewStatus());

                // The server numbers the status posts from 1, so the first post is 1.xml.
                string posted = File.ReadAllText(Path.Combine(server.Data, "status", "1.xml"));
                Assert.Contains("<installer><installerId>" + UpdateServer.Guid + "</installerId><statusCode>installed</statusCode></installer>", posted);
            }

            // Signed in, then no server answers: the failure comes out as it is.
            Assert.Throws<WebException>(() => provider.SetStatus(NewStatus()));
        }

        [Fact]
        public void AddLogFileUploadsTheFile()
        {
            IProvider provider;
            string log = NewLog();
            using (UpdateServer server = new UpdateServer())
            {
                provider = server.Provider("http");
                provider.AddLogFile(log);

                // The upload is kept under logs with the same file name, byte for byte.
                Assert.Equal(File.ReadAllBytes(log), File.ReadAllBytes(Path.Combine(server.Data, "logs", Path.GetFileName(log))));
            }

            // After the server is disposed, the upload failure comes out as a WebException.
            Assert.Throws<WebException>(() => provider.AddLogFile(log));
            File.Delete(log);
        }

        [Fact]
        public void UnknownSessionLeadsToOneNewSignInAndARetry()
        {
            using (UpdateServer server = new UpdateServer())
            {
                IProvider provider = server.Provider("http");
                // This signs in once, so each restart below throws away a session that the
                // provider still holds.
                Assert.True(provider.Authenticate());
                string log = NewLog();

                // After a restart the old session cookie is unknown and the server answers 401.
                // The provider must sign in again and repeat the call.
                server.Restart();
                Assert.Equal(UpdateServer.Manifest, provider.GetManifest("Viewer", "1.2.0", UpdateServer.Guid));
                server.Restart();
                provider.SetStatus(NewStatus());
                server.Restart();
                provider.AddLogFile(log);

                // Exactly one status file and one log file show that each retry sent its data
                // once, not twice.
                Assert.Single(Directory.GetFiles(Path.Combine(server.Data, "status")));
                Assert.Single(Directory.GetFiles(Path.Combine(server.Data, "logs")));
                File.Delete(log);
            }
        }

        [Fact]
        public void GetInstallerDownloadsInRangesAndResumesAPartialFile()
        {
            using (UpdateServer server = new UpdateServer())
            {
                IProvider provider = server.Provider("http");
                string source = server.Url + "files/setup.msi";
                // The target is a relative name under WorkloadTests, made unique per run.
                string name = Path.Combine("WorkloadTests", Guid.NewGuid().ToString("N") + ".msi");

                string file = provider.GetInstaller(UpdateServer.Guid, source, name);
                Assert.Equal(server.Installer, File.ReadAllBytes(file));

                // A partial file is kept as it is and only the rest is fetched.
                File.WriteAllBytes(file, new byte[1000]);
                // The file already holds 1000 bytes, so only bytes from offset 1000 on are
                // requested. The zeros kept at the start show that those bytes were not fetched
                // again. This needs an installer longer than 1000 bytes.
                provider.GetInstaller(UpdateServer.Guid, source, name);
                byte[] resumed = File.ReadAllBytes(file);
                Assert.Equal(new byte[1000], resumed.Take(1000));
                Assert.Equal(server.Installer.Skip(1000), resumed.Skip(1000));

                // Nothing listens on port 1, and the refused connection comes out with its
                // ConnectFailure status.
                Assert.Equal(WebExceptionStatus.ConnectFailure,
                    Assert.Throws<WebException>(() => provider.GetInstaller(UpdateServer.Guid, "http://127.0.0.1:1/files/setup.msi", name)).Status);
                File.Delete(file);
            }
        }

        [Fact]
        public void GetFileRefusesATargetOutsideTheTempFolder()
        {
            IProvider provider = Provider.GetProvider("http");

            // The ".." target is refused with an ArgumentException before any request is made. A
            // request to port 1 would otherwise fail with a WebException.
            Assert.Throws<ArgumentException>(() => provider.GetFile("http://127.0.0.1:1/files/setup.msi", Path.Combine("..", "setup.msi")));
        }

        [Fact]
        public void GetContentReadsHttpAndRefusesOtherSchemes()
        {
            using (UpdateServer server = new UpdateServer())
            {
                IProvider provider = server.Provider("http");

                Assert.Equal(UpdateServer.Notes, provider.GetContent(server.Url + "files/notes.txt"));
                // A non-http scheme is refused with an ArgumentException rather than read.
                Assert.Throws<ArgumentException>(() => provider.GetContent("ftp://127.0.0.1/files/notes.txt"));
            }
        }

        /// <summary>
        /// One installer entry, marked installed, for UpdateServer.Guid.
        /// </summary>
        static Status NewStatus()
        {
            Status status = new Status();
            status.Add(new InstallerStatus(UpdateServer.Guid, "installed"));
            return status;
        }

        static string NewLog()
        {
            // The name is unique in the temp folder so runs do not collide. Each caller deletes
            // the file.
            string log = Path.Combine(Path.GetTempPath(), "WorkloadTests-" + Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllText(log, "installed " + UpdateServer.Guid);
            return log;
        }
    }
}
