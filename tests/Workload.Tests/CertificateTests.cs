/*
 * These tests call Provider.ValidateSSLCert directly with the self-signed certificate from
 * data/selfsigned.pem, a chain built for it, and a new WebRequest for the URL under test. Policy
 * sets one registry value for the length of a block: CertExcept under the current user, which
 * stores an exception for this certificate, or NoSelfSignedCerts under the local machine.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

namespace Workload.Tests
{
    public class CertificateTests
    {
        static readonly X509Certificate2 SelfSigned = new X509Certificate2(
            Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "data", "selfsigned.pem"));

        static bool Validate(string url, SslPolicyErrors errors)
        {
            X509Chain chain = new X509Chain();
            chain.Build(SelfSigned);
            return Provider.ValidateSSLCert(WebRequest.Create(url), SelfSigned, chain, errors);
        }

        [Fact]
        public void ValidCertificateAndStoredSelfSignedExceptionPassWithoutADialog()
        {
            // The stored exception is the certificate's simple name, subject, expiry as dd-MM-yy,
            // and hash, joined by colons. It must match exactly for the chain error below to be
            // excused.
            string ident = SelfSigned.GetNameInfo(X509NameType.SimpleName, false) + ":" + SelfSigned.Subject + ":" +
                SelfSigned.NotAfter.ToString("dd-MM-yy", CultureInfo.InvariantCulture) + ":" + SelfSigned.GetCertHashString();
            Assert.True(Validate("https://updates.example.com/packages", SslPolicyErrors.None));
            using (new Policy(Registry.CurrentUser, "CertExcept", ident))
            {
                Assert.True(Validate("https://updates.example.com/packages", SslPolicyErrors.None));
                Assert.True(Validate("https://updates.example.com/packages", SslPolicyErrors.RemoteCertificateChainErrors));
            }
        }

        [Fact]
        public void CertificateNamedOnAnotherDomainThrowsHotSpotException()
        {
            // Writing under the LocalMachine hive needs rights to that hive.
            using (new Policy(Registry.LocalMachine, "NoSelfSignedCerts", 1))
            {
                HotSpotException e = Assert.Throws<HotSpotException>(
                    () => Validate("https://updates.other.net/packages", SslPolicyErrors.RemoteCertificateChainErrors));
                // The message carries the name in the certificate, not the host of the requested
                // URL.
                Assert.Equal("updates.example.com", e.Message);
            }
        }
    }
}
