namespace Torritix.SupportAssist.Client.SecurityHelper.Tests
{
    using Xunit;

    /// <summary>
    /// Tests the production switch: IsProdEnvironment.
    /// </summary>
    public class ProductionSwitchTests
    {
        /// <summary>
        /// The build is production while applicationSettings.json in the working directory says Build Prod, and not without the file.
        /// </summary>
        [Fact]
        public void ProductionFollowsApplicationSettings()
        {
            Assert.False(CertificateUtility.IsProdEnvironment);
            using (TestCertificates.Production())
            {
                Assert.True(CertificateUtility.IsProdEnvironment);
            }

            Assert.False(CertificateUtility.IsProdEnvironment);
        }
    }
}
