/*
 * These tests check what Provider.GetProvider hands back and what a provider changes in
 * process-wide state: the certificate callback, WebRequest.DefaultWebProxy, and the auth-manager
 * flag that PrefPanel.MainModel keeps. They also check the credentials and the shutdown on
 * Dispose. No test here needs a server.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Reflection;
using Xunit;

namespace Workload.Tests
{
    public class ProviderTests
    {
        [Fact]
        public void GetProviderGivesTheProviderOfEachTypeAndRefusesOthers()
        {
            IProvider http = Provider.GetProvider("HTTP");
            IProvider soap = Provider.GetProvider("soap");

            Assert.Equal("HTTPProvider", http.GetType().Name);
            Assert.Equal("SOAPProvider", soap.GetType().Name);
            // A SOAPProvider is also an HTTPProvider.
            Assert.IsAssignableFrom(http.GetType(), soap);
            // GetProvider installs ValidateSSLCert as the process-wide certificate callback.
            // Delegates to the same static method compare equal.
            Assert.Equal(new RemoteCertificateValidationCallback(Provider.ValidateSSLCert),
                         ServicePointManager.ServerCertificateValidationCallback);
            Assert.Throws<ArgumentException>(() => Provider.GetProvider("ftp"));
        }

        [Fact]
        public void CredentialsComeBackAsSet()
        {
            IProvider provider = Provider.GetProvider("http");
            provider.SetCredentials("user", "domain", "machine", "os", "lang");

            Credentials c = provider.GetCredentials();
            Assert.Equal(new[] { "user", "domain", "machine", "os", "lang" }, new[] { c.user, c.domain, c.machine, c.os, c.lang });
        }

        [Fact]
        public void UseProxyCompletesABareHostAndRefusesAnUnreadableUri()
        {
            // DefaultWebProxy is shared by the whole process, so the finally block puts it back
            // for the other tests.
            IWebProxy before = WebRequest.DefaultWebProxy;
            IProvider provider = Provider.GetProvider("http");
            try
            {
                // A bare host:port gets the http scheme and a trailing slash.
                Assert.True(provider.UseProxy("proxy.example.com:8080", "user", "pwd"));
                WebProxy proxy = (WebProxy)WebRequest.DefaultWebProxy;
                Assert.Equal(new Uri("http://proxy.example.com:8080/"), proxy.Address);
                Assert.Equal("user", ((NetworkCredential)proxy.Credentials).UserName);

                // An unreadable URI gives false and leaves the proxy set before it in place.
                Assert.False(provider.UseProxy("http://bad host:8080", "user", "pwd"));
                Assert.Same(proxy, WebRequest.DefaultWebProxy);

                provider.UseNoProxy();
                // UseNoProxy leaves a WebProxy that has no address, not a null proxy.
                Assert.Null(((WebProxy)WebRequest.DefaultWebProxy).Address);
            }
            finally
            {
                WebRequest.DefaultWebProxy = before;
            }
        }

        [Fact]
        public void DisposeShutsTheAuthManagerDownAndClearsTheFlag()
        {
            // Reflection reads the private flag that SetAuthManFlag writes.
            FieldInfo flag = typeof(PrefPanel.MainModel).GetField("s_AuthManFlag", BindingFlags.NonPublic | BindingFlags.Static);
            IProvider provider = Provider.GetProvider("http");
            provider.Url = "http://127.0.0.1:1/";
            provider.SetCredentials("token", "DOMAIN", "machine", "windows", "en");
            // Setting the credentials alone starts the auth manager and raises the flag. Nothing
            // listens on port 1.
            Assert.True((bool)flag.GetValue(null));

            ((IDisposable)provider).Dispose();

            Assert.False((bool)flag.GetValue(null));
            // Once the auth manager is shut down, a sign-in fails as a WebException whose message
            // names the NotInitialized reason.
            WebException e = Assert.Throws<WebException>(() => provider.Authenticate());
            Assert.Contains("NotInitialized", e.Message);
        }
    }
}
