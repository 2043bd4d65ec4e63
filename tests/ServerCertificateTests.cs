namespace Torritix.SupportAssist.Client.SecurityHelper.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using Xunit;

    /// <summary>
    /// Tests the server certificate check: ValidateUrlCertificate, its revocation rules and ValidateCnName.
    /// </summary>
    [Collection("Certificates")]
    public class ServerCertificateTests
    {
        /// <summary>
        /// Stores the utility under test.
        /// </summary>
        private readonly CertificateUtility utility = new CertificateUtility();

        /// <summary>
        /// Stores the test inputs.
        /// </summary>
        private readonly TestCertificates certificates;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerCertificateTests"/> class.
        /// </summary>
        /// <param name="certificates">Specify the test inputs.</param>
        public ServerCertificateTests(TestCertificates certificates)
        {
            this.certificates = certificates;
        }

        /// <summary>
        /// A trusted certificate with an allowed CN is accepted only when TLS saw no policy error.
        /// </summary>
        [Fact]
        public void TrustedCertificateIsAcceptedWithoutPolicyErrors()
        {
            Assert.True(utility.ValidateUrlCertificate(certificates.WithoutCdp, SslPolicyErrors.None));
            Assert.False(utility.ValidateUrlCertificate(certificates.WithoutCdp, SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        /// <summary>
        /// A certificate from a root that is not trusted is refused.
        /// </summary>
        [Fact]
        public void UntrustedRootIsRefused()
        {
            Assert.False(utility.ValidateUrlCertificate(certificates.Untrusted, SslPolicyErrors.None));
        }

        /// <summary>
        /// A subject list passed in replaces the default one, and a CN that it lacks, or that ends with a name of it only inside a label, is refused.
        /// </summary>
        [Fact]
        public void CommonNameOutsideGivenListIsRefused()
        {
            Assert.False(utility.ValidateUrlCertificate(certificates.WithoutCdp, SslPolicyErrors.None, new List<string> { ".elsewhere.example" }));
            Assert.False(utility.ValidateUrlCertificate(certificates.WithoutCdp, SslPolicyErrors.None, new List<string> { "i.torritix.example" }));
            Assert.True(utility.ValidateUrlCertificate(certificates.WithoutCdp, SslPolicyErrors.None, new List<string> { "torritix.example" }));
        }

        /// <summary>
        /// An allowed CN that is not the simple name is found by ValidateCnName.
        /// </summary>
        [Fact]
        public void AllowedCommonNameBesideSimpleNameIsAccepted()
        {
            Assert.Equal("host.other.invalid", certificates.TwoCommonNames.GetNameInfo(X509NameType.SimpleName, false));
            Assert.True(utility.ValidateUrlCertificate(certificates.TwoCommonNames, SslPolicyErrors.None));
        }

        /// <summary>
        /// In production a failed Verify() is final unless CanSkipRevocationCheck is set and the certificate has a CRL distribution points extension.
        /// </summary>
        [Fact]
        public void ProductionSkipsRevocationOnlyWhenAllowedAndCdpExists()
        {
            Assert.False(certificates.WithCdp.Verify());
            using (TestCertificates.Production())
            {
                Assert.False(utility.ValidateUrlCertificate(certificates.WithCdp, SslPolicyErrors.None));

                CertificateUtility.CanSkipRevocationCheck = true;
                try
                {
                    Assert.True(utility.ValidateUrlCertificate(certificates.WithCdp, SslPolicyErrors.None));
                    Assert.False(utility.ValidateUrlCertificate(certificates.WithoutCdp, SslPolicyErrors.None));
                }
                finally
                {
                    CertificateUtility.CanSkipRevocationCheck = false;
                }
            }
        }

        /// <summary>
        /// ValidateSubject refuses a null certificate and a null list.
        /// </summary>
        [Fact]
        public void ValidateSubjectRefusesNullArguments()
        {
            ValidateCnName validator = new ValidateCnName();
            Assert.Throws<ArgumentNullException>(() => validator.ValidateSubject(null, new List<string>()));
            Assert.Throws<ArgumentNullException>(() => validator.ValidateSubject(certificates.WithCdp, null));
        }
    }
}
