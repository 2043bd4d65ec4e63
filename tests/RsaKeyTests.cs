namespace Torritix.SupportAssist.Client.SecurityHelper.Tests
{
    using System;
    using System.Security.Cryptography;
    using Xunit;

    /// <summary>
    /// Tests the RSA public key XML parts: GetExponent and GetModulus.
    /// </summary>
    public class RsaKeyTests
    {
        /// <summary>
        /// Stores the utility under test.
        /// </summary>
        private readonly CertificateUtility utility = new CertificateUtility();

        /// <summary>
        /// The parts of a key that RSA.ToXmlString(false) wrote are the key's own.
        /// </summary>
        [Fact]
        public void PartsOfWrittenKeyAreTheKeys()
        {
            using (RSA rsa = RSA.Create())
            {
                string xml = rsa.ToXmlString(false);
                RSAParameters parameters = rsa.ExportParameters(false);

                Assert.Equal(Convert.ToBase64String(parameters.Exponent), utility.GetExponent(xml));
                Assert.Equal(Convert.ToBase64String(parameters.Modulus), utility.GetModulus(xml));
            }
        }

        /// <summary>
        /// Empty and malformed XML give an empty string.
        /// </summary>
        /// <param name="xml">Specify the XML.</param>
        [Theory]
        [InlineData("")]
        [InlineData("<RSAKeyValue><Modulus>")]
        public void EmptyOrMalformedXmlGivesEmptyString(string xml)
        {
            Assert.Equal(string.Empty, utility.GetExponent(xml));
            Assert.Equal(string.Empty, utility.GetModulus(xml));
        }
    }
}
