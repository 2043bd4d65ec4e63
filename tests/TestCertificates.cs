using Xunit;

// Tests switch the production build and the trusted roots of the process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.SupportAssist.Client.SecurityHelper.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Makes the test inputs with openssl and osslsigncode in a temporary folder, and trusts the test root while they are used.
    /// </summary>
    public sealed class TestCertificates : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TestCertificates"/> class.
        /// </summary>
        public TestCertificates()
        {
            Directory.CreateDirectory(Folder);
            Root = Make("root", "/CN=Torritix Test Root", null, "basicConstraints=critical,CA:TRUE");
            Make("other-root", "/CN=Untrusted Test Root", null, "basicConstraints=critical,CA:TRUE");

            const string Server = "basicConstraints=CA:FALSE;extendedKeyUsage=serverAuth";
            WithCdp = Make("with-cdp", "/CN=api.torritix.example", "root", Server + ";crlDistributionPoints=URI:http://localhost/root.crl");
            WithoutCdp = Make("without-cdp", "/CN=api.torritix.example", "root", Server);
            TwoCommonNames = Make("two-cn", "/CN=api.torritix.example/CN=host.other.invalid", "root", Server);
            Untrusted = Make("untrusted", "/CN=api.torritix.example", "other-root", Server);

            const string Signer = "basicConstraints=CA:FALSE;keyUsage=digitalSignature;extendedKeyUsage=codeSigning";
            Make("signer", "/CN=Torritix Inc.", "root", Signer);
            Make("untrusted-signer", "/CN=Torritix Inc.", "other-root", Signer);
            UnsignedFile = typeof(CertificateUtility).Assembly.Location;
            SignedFile = Sign("signer");
            UntrustedSignedFile = Sign("untrusted-signer");

            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(Root);
            }
        }

        /// <summary>
        /// Gets the temporary folder that holds the inputs.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "securityhelper-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Gets the test root, trusted while the tests run.
        /// </summary>
        public X509Certificate2 Root { get; }

        /// <summary>
        /// Gets the path of the test root in PEM form.
        /// </summary>
        public string RootPem => Path.Combine(Folder, "root.pem");

        /// <summary>
        /// Gets a server certificate for CN=api.torritix.example with a CRL distribution points extension.
        /// </summary>
        public X509Certificate2 WithCdp { get; }

        /// <summary>
        /// Gets a server certificate for CN=api.torritix.example without a CRL distribution points extension.
        /// </summary>
        public X509Certificate2 WithoutCdp { get; }

        /// <summary>
        /// Gets a server certificate whose subject holds an allowed CN followed by one that is not allowed.
        /// </summary>
        public X509Certificate2 TwoCommonNames { get; }

        /// <summary>
        /// Gets a server certificate for CN=api.torritix.example from a root that is not trusted.
        /// </summary>
        public X509Certificate2 Untrusted { get; }

        /// <summary>
        /// Gets an unsigned PE file.
        /// </summary>
        public string UnsignedFile { get; }

        /// <summary>
        /// Gets a copy of the PE file signed by CN=Torritix Inc. from the test root.
        /// </summary>
        public string SignedFile { get; }

        /// <summary>
        /// Gets a copy of the PE file signed by CN=Torritix Inc. from the root that is not trusted.
        /// </summary>
        public string UntrustedSignedFile { get; }

        /// <summary>
        /// Makes applicationSettings.json in the working directory say Build Prod until the result is disposed.
        /// </summary>
        /// <returns>The open file, deleted when it is closed.</returns>
        public static IDisposable Production()
        {
            File.WriteAllText("applicationSettings.json", "{ \"Build\": \"prod\" }");
            return new FileStream("applicationSettings.json", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.DeleteOnClose);
        }

        /// <summary>
        /// Removes the test root from the trusted roots and the temporary folder.
        /// </summary>
        public void Dispose()
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Root);
            }

            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Makes a key and a certificate, self-signed when no issuer is named.
        /// </summary>
        /// <param name="name">Specify the file name of the key and the certificate.</param>
        /// <param name="subject">Specify the subject.</param>
        /// <param name="issuer">Specify the file name of the issuer, or null.</param>
        /// <param name="extensions">Specify the extensions, separated by semicolons.</param>
        /// <returns>The certificate.</returns>
        private X509Certificate2 Make(string name, string subject, string issuer, string extensions)
        {
            string signing = issuer == null ? string.Empty : string.Format(" -CA {0}.pem -CAkey {0}.key", issuer);
            string addext = string.Concat(extensions.Split(';').Select(extension => " -addext \"" + extension + "\""));
            Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -days 2 -keyout {0}.key -out {0}.pem -subj \"{1}\"{2}{3}", name, subject, signing, addext));
            return new X509Certificate2(Path.Combine(Folder, name + ".pem"));
        }

        /// <summary>
        /// Signs a copy of the unsigned PE file.
        /// </summary>
        /// <param name="signer">Specify the file name of the signer's key and certificate.</param>
        /// <returns>The path of the signed copy.</returns>
        private string Sign(string signer)
        {
            Run("osslsigncode", string.Format("sign -certs {0}.pem -key {0}.key -in \"{1}\" -out {0}.dll", signer, UnsignedFile));
            return Path.Combine(Folder, signer + ".dll");
        }

        /// <summary>
        /// Runs a command in the temporary folder, and fails when it fails.
        /// </summary>
        /// <param name="fileName">Specify the command.</param>
        /// <param name="arguments">Specify its arguments.</param>
        private void Run(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (Process process = Process.Start(startInfo))
            {
                process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(fileName + " " + arguments + ": " + error);
                }
            }
        }
    }

    /// <summary>
    /// Shares one set of test inputs between the test classes that need them.
    /// </summary>
    [CollectionDefinition("Certificates")]
    public class CertificatesCollection : ICollectionFixture<TestCertificates>
    {
    }
}
