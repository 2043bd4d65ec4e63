namespace Torritix.SupportAssist.Client.SecurityHelper.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Xunit;

    /// <summary>
    /// Tests the file signature check through the wintrust.dll stand-in: IsExecutableFileTrusted and ValidateFileCertificate.
    /// </summary>
    [Collection("Certificates")]
    public sealed class FileSignatureTests : IDisposable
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
        /// Initializes a new instance of the <see cref="FileSignatureTests"/> class, with the test root as the stand-in's CA file.
        /// </summary>
        /// <param name="certificates">Specify the test inputs.</param>
        public FileSignatureTests(TestCertificates certificates)
        {
            this.certificates = certificates;
            Environment.SetEnvironmentVariable("WINTRUST_CAFILE", certificates.RootPem);
        }

        /// <summary>
        /// Clears the stand-in's CA file.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINTRUST_CAFILE", null);
        }

        /// <summary>
        /// A trusted file signed by a Torritix name passes with the default list, and a list must name its signer.
        /// </summary>
        [Fact]
        public void SignerMustBeInSubjectList()
        {
            Assert.True(utility.ValidateFileCertificate(certificates.SignedFile));
            Assert.False(utility.ValidateFileCertificate(certificates.SignedFile, new List<string> { "Microsoft Corporation" }));
        }

        /// <summary>
        /// A list entry that the signer's name begins with, followed by a space, names the signer.
        /// </summary>
        [Fact]
        public void SignerNameMayGoOnAfterSubject()
        {
            Assert.True(utility.ValidateFileCertificate(certificates.SignedFile, new List<string> { "Torritix" }));
        }

        /// <summary>
        /// Unsigned, changed and untrusted files, and empty or missing paths, are not trusted.
        /// </summary>
        [Fact]
        public void OtherFilesAreNotTrusted()
        {
            string changed = Path.Combine(certificates.Folder, "changed.dll");
            byte[] bytes = File.ReadAllBytes(certificates.SignedFile);
            bytes[1024] ^= 0xFF;
            File.WriteAllBytes(changed, bytes);

            Assert.False(utility.IsExecutableFileTrusted(certificates.UnsignedFile));
            Assert.False(utility.IsExecutableFileTrusted(changed));
            Assert.False(utility.IsExecutableFileTrusted(certificates.UntrustedSignedFile));
            Assert.False(utility.IsExecutableFileTrusted(string.Empty));
            Assert.False(utility.IsExecutableFileTrusted(Path.Combine(certificates.Folder, "missing.dll")));
        }
    }
}
