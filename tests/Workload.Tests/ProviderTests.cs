using System;
using System.Net;
using System.Net.Security;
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
            Assert.IsAssignableFrom(http.GetType(), soap);
            Assert.Equal(new RemoteCertificateValidationCallback(Provider.ValidateSSLCert),
                         ServicePointManager.ServerCertificateValidationCallback);
            Assert.Throws<ArgumentException>(() => Provider.GetProvider("ftp"));
        }
    }
}
