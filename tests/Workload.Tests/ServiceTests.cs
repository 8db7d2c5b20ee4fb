using System;
using System.IO;
using System.Linq;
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
                WorkloadService.Workload client = new WorkloadService.Workload { Url = server.Url };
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
            using (UpdateServer server = new UpdateServer())
            {
                server.Provider("http").SetStatus(NewStatus());

                string posted = File.ReadAllText(Path.Combine(server.Data, "status", "1.xml"));
                Assert.Contains("<installer><installerId>" + UpdateServer.Guid + "</installerId><statusCode>installed</statusCode></installer>", posted);
            }
        }

        [Fact]
        public void AddLogFileUploadsTheFile()
        {
            using (UpdateServer server = new UpdateServer())
            {
                string log = NewLog();
                server.Provider("http").AddLogFile(log);

                Assert.Equal(File.ReadAllBytes(log), File.ReadAllBytes(Path.Combine(server.Data, "logs", Path.GetFileName(log))));
                File.Delete(log);
            }
        }

        [Fact]
        public void UnknownSessionLeadsToOneNewSignInAndARetry()
        {
            using (UpdateServer server = new UpdateServer())
            {
                IProvider provider = server.Provider("http");
                Assert.True(provider.Authenticate());
                string log = NewLog();

                server.Restart();
                Assert.Equal(UpdateServer.Manifest, provider.GetManifest("Viewer", "1.2.0", UpdateServer.Guid));
                server.Restart();
                provider.SetStatus(NewStatus());
                server.Restart();
                provider.AddLogFile(log);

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
                string name = Path.Combine("WorkloadTests", Guid.NewGuid().ToString("N") + ".msi");

                string file = provider.GetInstaller(UpdateServer.Guid, source, name);
                Assert.Equal(server.Installer, File.ReadAllBytes(file));

                // A partial file is kept as it is and only the rest is fetched.
                File.WriteAllBytes(file, new byte[1000]);
                provider.GetInstaller(UpdateServer.Guid, source, name);
                byte[] resumed = File.ReadAllBytes(file);
                Assert.Equal(new byte[1000], resumed.Take(1000));
                Assert.Equal(server.Installer.Skip(1000), resumed.Skip(1000));
                File.Delete(file);
            }
        }

        [Fact]
        public void GetFileRefusesATargetOutsideTheTempFolder()
        {
            IProvider provider = Provider.GetProvider("http");

            Assert.Throws<ArgumentException>(() => provider.GetFile("http://127.0.0.1:1/files/setup.msi", Path.Combine("..", "setup.msi")));
        }

        [Fact]
        public void GetContentReadsHttpAndRefusesOtherSchemes()
        {
            using (UpdateServer server = new UpdateServer())
            {
                IProvider provider = server.Provider("http");

                Assert.Equal(UpdateServer.Notes, provider.GetContent(server.Url + "files/notes.txt"));
                Assert.Throws<ArgumentException>(() => provider.GetContent("ftp://127.0.0.1/files/notes.txt"));
            }
        }

        static Status NewStatus()
        {
            Status status = new Status();
            status.Add(new InstallerStatus(UpdateServer.Guid, "installed"));
            return status;
        }

        static string NewLog()
        {
            string log = Path.Combine(Path.GetTempPath(), "WorkloadTests-" + Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllText(log, "installed " + UpdateServer.Guid);
            return log;
        }
    }
}
