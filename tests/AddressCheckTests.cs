namespace Torritix.SupportAssist.Client.SecurityHelper.Tests
{
    using Xunit;

    /// <summary>
    /// Tests the address check: IsValidUrl and ValidateDomain.
    /// </summary>
    public class AddressCheckTests
    {
        /// <summary>
        /// Stores the utility under test.
        /// </summary>
        private readonly CertificateUtility utility = new CertificateUtility();

        /// <summary>
        /// An https address on an allowed host is valid.
        /// </summary>
        [Fact]
        public void HttpsOnAllowedHostIsValid()
        {
            Assert.True(utility.IsValidUrl("https://api.torritix.example/v1/status"));
        }

        /// <summary>
        /// Addresses that are not https, not on an allowed host, malformed or empty are refused.
        /// </summary>
        /// <param name="url">Specify the address.</param>
        [Theory]
        [InlineData("http://api.torritix.example/v1/status")]
        [InlineData("https://api.elsewhere.example/")]
        [InlineData("https://api.torritix.example.elsewhere.example/")]
        [InlineData("not an address")]
        [InlineData("")]
        public void OtherAddressesAreRefused(string url)
        {
            Assert.False(utility.IsValidUrl(url));
        }

        /// <summary>
        /// A domain that only the non-production list holds passes outside production and is refused in production.
        /// </summary>
        [Fact]
        public void NonProductionDomainIsRefusedInProduction()
        {
            Assert.True(utility.ValidateDomain("https://portal.servicecentral.example/"));
            using (TestCertificates.Production())
            {
                Assert.False(utility.ValidateDomain("https://portal.servicecentral.example/"));
                Assert.True(utility.ValidateDomain("https://api.torritix.example/"));
            }
        }
    }
}
