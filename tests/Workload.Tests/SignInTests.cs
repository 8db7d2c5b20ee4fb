/*
 * Checks provider sign-in against a local UpdateServer, and how registry policies change sign-in
 * and the LoginDoc version. Servers and policies are held in using blocks, so they are disposed in
 * reverse order at the end of each scope.
 */
using System.IO;
using System.Net;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

namespace Workload.Tests
{
    public class SignInTests
    {
        [Fact]
        public void SignsInThroughTheAuthManagerAndKeepsTheToken()
        {
            using (UpdateServer server = new UpdateServer())
            {
                IProvider provider = server.Provider("http");

                Assert.True(provider.Authenticate());
                // The user field reads back "token", the first value that UpdateServer.Provider
                // passes to SetCredentials.
                Assert.Equal("token", provider.GetCredentials().user);
            }
        }

        [Fact]
        public void DisableDSAuthLeavesOnlyTheDirectLoginToMerchServerAddress()
        {
            using (UpdateServer server = new UpdateServer())
            using (new Policy(Registry.LocalMachine, "DisableDSAuth", 1))
            {
                // With DisableDSAuth set and no MerchServerAddress, Authenticate returns false
                // instead of throwing.
                Assert.False(server.Provider("http").Authenticate());

                using (new Policy(Registry.LocalMachine, "MerchServerAddress", server.Url))
                {
                    IProvider provider = server.Provider("http");
                    Assert.True(provider.Authenticate());
                    // Each sign-in hands its connection back: later requests to the server still get one.
                    Assert.Equal(UpdateServer.Packages, provider.GetWorkload(true));

                    IProvider unreachable = server.Provider("http");
                    // Nothing listens on loopback port 1, so the connection is refused and
                    // Authenticate throws a WebException with ConnectFailure.
                    unreachable.Url = "http://127.0.0.1:1/";
                    WebException e = Assert.Throws<WebException>(() => unreachable.Authenticate());
                    Assert.Equal(WebExceptionStatus.ConnectFailure, e.Status);
                }
            }
        }

        [Fact]
        public void ForceUpgradePolicyReplacesTheLoginDocumentVersion()
        {
            using (new Policy(Registry.LocalMachine, "ForceUpgrade", "9.1"))
            {
                Assert.Contains("<version>9.1</version>", Serialize(new LoginDoc()));
            }
            // Once the Policy scope ends, the serialized version is 3.0 again.
            Assert.Contains("<version>3.0</version>", Serialize(new LoginDoc()));
        }

        static string Serialize(LoginDoc doc)
        {
            StringWriter w = new StringWriter();
            new XmlSerializer(typeof(LoginDoc)).Serialize(w, doc);
            return w.ToString();
        }
    }
}
