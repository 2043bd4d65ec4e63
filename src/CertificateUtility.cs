namespace Torritix.SupportAssist.Client.SecurityHelper
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Security;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml.Linq;
    using Newtonsoft.Json;

    /// <summary>
    /// Provides most appecared certificate checking functions used by both backend and frontend components.
    /// When modify code here, it should be ensured backward compatibility as different version of frontend/backend
    /// may be intergrated.
    /// </summary>
    public class CertificateUtility : ICertificateUtility
    {
        /// <summary>
        /// Define none option to display options.
        /// </summary>
        private const int WTD_UI_NONE = 0x00000002;
        /// <summary>
        /// Define none option to skip revocation checks.
        /// </summary>
        private const int WTD_REVOKE_NONE = 0x00000000;
        /// <summary>
        /// Choice our of file option.
        /// </summary>
        private const int WTD_CHOICE_FILE = 1;

        /// <summary>
        /// Stores the flag that specifies if the revocation check can be skipped
        /// </summary>
        public static bool CanSkipRevocationCheck { get; set; } = false;

        /// <summary>
        /// Represents the contents of the certificates.
        /// </summary>
        private static readonly List<string> microsoftAndTorritixCertificateSubject = new List<string>()
        {
            "Microsoft Corporation",
            "Torritix Inc.",
            "Torritix Inc",
            "Torritix Technologies Inc."
        };

        /// <summary>
        /// Represents the non production domain list.
        /// </summary>
        private static List<string> nonProductionDomainList = new List<string>()
        {
            ".torritix.example",
            ".torritix-ca.example",
            ".torritix-mx.example",
            ".torritix-br.example",
            ".torritix-pr.example",
            ".torritix-ar.example",
            ".dellsupportcenter.example",
            ".servicecentral.example",
            ".microsoft.com"
        };

        /// <summary>
        /// Represents the production environment domain list.
        /// </summary>
        private static List<string> productionDomainList = new List<string>()
        {
            ".torritix.example",
            ".torritix-ca.example",
            ".torritix-mx.example",
            ".torritix-br.example",
            ".torritix-pr.example",
            ".torritix-ar.example",
            ".dellsupportcenter.example",
            ".microsoft.com"
        };

        /// <summary>
        /// Represents the non production CN list.
        /// </summary>
        internal static readonly List<string> CnNonProductionList = new List<string>()
        {
            ".torritix.example",
            ".microsoft.com",
            ".google.com",
            ".servicecentral.example",

            // Fiddler Root Certificate
            "do_not_trust_fiddlerroot"
        };

        /// <summary>
        /// Represents the production CN list.
        /// </summary>
        internal static readonly List<string> CnProductionList = new List<string>()
        {
            ".torritix.example",
            ".microsoft.com"
        };

        /// <summary>
        /// Define invalid handle.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Represent wintrust.h function.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// Stores the representation of unmanaged WINTRUST_DATA.
        /// </summary>
        private struct WINTRUST_DATA
        {
            /// <summary>
            /// Stores the size of the structure.
            /// </summary>
            public int cbStruct;

            /// <summary>
            /// Stores the policy callback data.
            /// </summary>
            public IntPtr pPolicyCallbackData;

            /// <summary>
            /// Stores the SIP client data.
            /// </summary>
            public IntPtr pSIPClientData;

            /// <summary>
            /// Stores the UI choice.
            /// </summary>
            public int dwUIChoice;

            /// <summary>
            /// Stores the revocation checks.
            /// </summary>
            public int fdwRevocationChecks;

            /// <summary>
            /// Stores the union choice.
            /// </summary>
            public int dwUnionChoice;

            /// <summary>
            /// Stores the pointer to WINTRUST_FILE_INFO structure object.
            /// </summary>
            public IntPtr pFile; // Pointer to a WINTRUST_FILE_INFO structure.

            /// <summary>
            /// Stores the state action.
            /// </summary>
            public int dwStateAction;

            /// <summary>
            /// Stores the state data.
            /// </summary>
            public IntPtr hWVTStateData;

            /// <summary>
            /// This structure member is used in WINTRUST_ACTION_GENERIC_DECOMPOSE_V2,
            /// so most callers will not need this. A reference is returned from the
            /// provider that indicates a portion of decomposition not handled.
            /// </summary>
            public IntPtr pwszURLReference;

            /// <summary>
            /// Stores the provider flags.
            /// </summary>
            public int dwProvFlags;

            /// <summary>
            /// Stores the UI context.
            /// </summary>
            public int dwUIContext;

            /// <summary>
            /// Stores the signature settings.
            /// </summary>
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Stores the name of the file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            /// <summary>
            /// Stores the size of the structure.
            /// </summary>
            public int cbStruct;

            /// <summary>
            /// Stores the file path.
            /// </summary>
            public string pcwszFilePath;

            /// <summary>
            /// Stores the file handle.
            /// </summary>
            public IntPtr hFile;

            /// <summary>
            /// Stores the pointer to GUID of the structure which is unused.
            /// </summary>
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Performs a trust verification action on the specified object.
        /// </summary>
        /// <param name="hwnd">Specify the window handle.</param>
        /// <param name="pgActionID">Specify the verification action.</param>
        /// <param name="pWVTData">Specify the trust data.</param>
        /// <returns>Zero when the subject is trusted.</returns>
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust")]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Gets a value indicating whether the build is a production build.
        /// </summary>
        public static bool IsProdEnvironment
        {
            // The settings file is read and parsed again on every access, with the relative path
            // resolved against the process's current directory. Each domain or name check
            // therefore pays that cost and picks up edits to the file.
            get
            {
                try
                {
                    // Read build version from the json file.
                    string content = File.ReadAllText("applicationSettings.json");
                    AppSettingConfig appSettingConfig = JsonConvert.DeserializeObject<AppSettingConfig>(content);
                    // Only a Build value of "prod" in any casing counts. A missing file,
                    // unparsable JSON or a null Build lands in the catch below.
                    return appSettingConfig.Build.ToUpperInvariant() == "PROD";
                }
                catch (Exception)
                {
                    // Any failure reads as non-production. That selects the longer domain and name
                    // lists and lets CheckValidChain retry without revocation checking.
                    return false;
                }
            }
        }

        /// <summary>
        /// Validates whether the certificate used to sign the file is valid.
        /// </summary>
        /// <param name="filePath">Specify the name of the file.</param>
        /// <param name="requiredCertificateSubjectList">Specify the required certificate subject list.</param>
        /// <returns>Returns true when certificate used to sign the file is valid. Otherwise, false.</returns>
        public bool ValidateFileCertificate(string filePath, List<string> requiredCertificateSubjectList = null)
        {
            // Only a null list falls back to the default signer names. An explicitly empty list
            // matches nothing, so the result is false.
            requiredCertificateSubjectList = requiredCertificateSubjectList ?? microsoftAndTorritixCertificateSubject;
            bool isValid = false;

            // The subject is read only after WinVerifyTrust accepts the signature, so a name match
            // on an unsigned or untrusted file never counts.
            if (IsExecutableFileTrusted(filePath))
            {
                isValid = ValidateCertificateSubject(requiredCertificateSubjectList, filePath);
            }

            return isValid;
        }

        /// <summary>
        /// Check if the signature of the executable file is trusted.
        /// </summary>
        /// <param name="filePath">Specify the executable file path.</param>
        /// <returns>True if the signature present on the file is trusted.</returns>
        public bool IsExecutableFileTrusted(string filePath)
        {
            bool isValid = false;
            int result = -1;

            try
            {
                // A blank path or a missing file returns false before any unmanaged memory is
                // allocated.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return isValid;
                }

                // Declare and initialize a new instance of WINTRUST_FILE_INFO structure.
                WINTRUST_FILE_INFO wfi = default(WINTRUST_FILE_INFO);
                // WinVerifyTrust relies on cbStruct matching the marshalled size of each structure
                // to know which fields are present.
                wfi.cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                wfi.pcwszFilePath = filePath;

                // Declare and initialize a new instance of WINTRUST_DATA structure.
                WINTRUST_DATA wd = default(WINTRUST_DATA);
                wd.cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
                wd.dwUIChoice = WTD_UI_NONE;
                wd.dwUnionChoice = WTD_CHOICE_FILE;
                wd.fdwRevocationChecks = WTD_REVOKE_NONE;
                // WINTRUST_DATA carries the file info by pointer, so it is copied into unmanaged
                // memory that must outlive the call and is freed in the finally block.
                wd.pFile = Marshal.AllocHGlobal(wfi.cbStruct);
                // The block is freshly allocated, so there is no earlier content to release, hence
                // false.
                Marshal.StructureToPtr(wfi, wd.pFile, false);

                try
                {
                    // Passing the invalid handle as the window, together with WTD_UI_NONE, keeps
                    // the check free of prompts. dwStateAction stays zero, so no state handle is
                    // left to close.
                    result = WinVerifyTrust(INVALID_HANDLE_VALUE, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref wd);
                }
                finally
                {
                    Marshal.FreeHGlobal(wd.pFile);
                }
            }
            catch (Exception)
            {
                // A failure while marshalling or calling into wintrust counts as untrusted.
                return false;
            }

            // Only zero means trusted. Every nonzero status is treated the same, without telling
            // an unsigned file from one that fails verification.
            isValid = result == 0;
            return isValid;
        }

        /// <summary>
        /// Validates whether the URL passed is valid one.
        /// </summary>
        /// <param name="url">Specify the URL to be validated.</param>
        /// <returns>Returns true when valid URL, otherwise false.</returns>
        public bool IsValidUrl(string url)
        {
            try
            {
                bool isValid = false;
                if (!string.IsNullOrEmpty(url))
                {
                    Uri uri = new Uri(url);
                    isValid = uri.Scheme.Equals("https") && ValidateDomain(url);
                }

                return isValid;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if the URL address domain is valid.
        /// </summary>
        /// <param name="url">Specify the URL address.</param>
        /// <returns>True if the URL passed has valid domain.</returns>
        public bool ValidateDomain(string url)
        {
            // Every list entry begins with a dot, so only subdomains match. "api.torritix.example"
            // passes, while "torritix.example" itself and "eviltorritix.example" do not. Called
            // directly, a malformed URL throws here instead of returning false. The non-production
            // list is the production list plus one extra domain.
            return (IsProdEnvironment ? productionDomainList : nonProductionDomainList).Any(x => new Uri(url.ToLowerInvariant()).Host.EndsWith(x, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Check if the URL certificate is valid.
        /// </summary>
        /// <param name="certificate">Specify the certificate.</param>
        /// <param name="sslPolicyErrors">Specify the SSL policy errors.</param>
        /// <param name="requiredCertificateSubjectList">Specify the required certificate subject list.</param>
        /// <returns>True if the URL certificate is valid.</returns>
        public bool ValidateUrlCertificate(X509Certificate certificate, SslPolicyErrors sslPolicyErrors, List<string> requiredCertificateSubjectList = null)
        {
            // A certificate that is not an X509Certificate2 reaches CheckValidChain as null and
            // fails there.
            bool isValidCertificateChain = CheckValidChain(certificate as X509Certificate2);
            // A caller-supplied list replaces the environment lists entirely.
            List<string> requiredCommonName = requiredCertificateSubjectList ?? (IsProdEnvironment ? CnProductionList : CnNonProductionList);
            string commonName = (certificate as X509Certificate2).GetNameInfo(X509NameType.SimpleName, false);

            bool isValidCN = false;
            if (!string.IsNullOrEmpty(commonName))
            {
                // This first pass compares only the simple name, using the suffix rule of
                // IsAllowedName. For example, ".torritix.example" accepts "api.torritix.example".
                isValidCN = requiredCommonName.Any(x => ValidateCnName.IsAllowedName(commonName, x));
            }

            // The fallback scans every CN entry in the subject, so a certificate whose simple name
            // misses can still pass on another CN.
            if (!isValidCN)
            {
                // If the certificate is not signed using a trusted CA then we just have to check the subject contents.
                ValidateCnName cnValidator = new ValidateCnName();
                isValidCN = cnValidator.ValidateSubject(certificate, requiredCommonName);
            }

            // All three must hold. A valid chain and a matching name are not enough if the TLS
            // layer reported any policy error.
            return isValidCertificateChain && sslPolicyErrors == SslPolicyErrors.None && isValidCN;
        }

        /// <summary>
        /// Gets the exponent from rsa key.
        /// </summary>
        /// <param name="rsaPublicKeyXml">Specify the rsa public key xml.</param>
        /// <returns>The exponent.</returns>
        public string GetExponent(string rsaPublicKeyXml)
        {
            try
            {
                if (string.IsNullOrEmpty(rsaPublicKeyXml))
                {
                    return string.Empty;
                }

                // Single throws on zero or several Exponent elements. The name carries no XML
                // namespace, so namespaced elements are not found. All such cases, and malformed
                // XML, return an empty string. The element text is returned as stored.
                return XElement.Parse(rsaPublicKeyXml).Descendants("Exponent").Single().Value;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the modulous.
        /// </summary>
        /// <param name="rsaPublicKeyXml">Specify the rsa public key xml.</param>
        /// <returns>The modulous.</returns>
        public string GetModulus(string rsaPublicKeyXml)
        {
            try
            {
                if (string.IsNullOrEmpty(rsaPublicKeyXml))
                {
                    return string.Empty;
                }

                // The same rules as GetExponent apply: exactly one Modulus element without a
                // namespace, otherwise an empty string.
                return XElement.Parse(rsaPublicKeyXml).Descendants("Modulus").Single().Value;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Validates the certificate subject.
        /// </summary>
        /// <param name="certificateSubjectCollection">Specify the certificate subject collection.</param>
        /// <param name="filePath">Specify the file whose subject to be validated.</param>
        /// <returns>Returns true when certificate subject is valid one, otherwise false.</returns>
        private static bool ValidateCertificateSubject(List<string> certificateSubjectCollection, string filePath)
        {
            bool isCorrectSigner = false;

            try
            {
                // The signer certificate is read from the file's embedded signature. A file
                // without one throws and returns false through the catch.
                X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                string commonName = certificate.GetNameInfo(X509NameType.SimpleName, false);
                foreach (string requiredCertificateSubject in certificateSubjectCollection)
                {
                    // Blank allowed names are skipped, and a certificate without a simple name
                    // matches nothing.
                    if (!string.IsNullOrWhiteSpace(requiredCertificateSubject) && !string.IsNullOrWhiteSpace(commonName))
                    {
                        // The comparison is case-sensitive, so "torritix inc." does not match
                        // "Torritix Inc.".
                        isCorrectSigner = string.Equals(requiredCertificateSubject, commonName, StringComparison.InvariantCulture);
                        // Besides an exact match, the name may be followed by a space and more
                        // text. "Microsoft Corporation X" matches "Microsoft Corporation", but
                        // "Microsoft CorporationX" does not.
                        if (!isCorrectSigner)
                        {
                            // CA server will append location to the required certificate name.
                            isCorrectSigner = commonName.StartsWith(string.Format("{0} ", requiredCertificateSubject), StringComparison.InvariantCulture);
                        }

                        if (isCorrectSigner)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return isCorrectSigner;
        }

        /// <summary>
        /// Checks the valid chain.
        /// </summary>
        /// <param name="certificate">Specify the X509Certificate certificate instance.</param>
        /// <returns>True, if valid chain.</returns>
        private static bool CheckValidChain(X509Certificate2 certificate)
        {
            bool isValidChain = false;
            try
            {
                isValidChain = certificate.Verify();
                // An already valid chain is returned as is. In production without
                // CanSkipRevocationCheck, a failed Verify is final; Verify applies the default
                // chain policy, which includes revocation checking.
                if (isValidChain || (IsProdEnvironment && !CanSkipRevocationCheck))
                {
                    return isValidChain;
                }

                // Skip revocation check in non production environment and when certificate doesn't have CDP extension.
                if (!IsCDPExtensionExists(certificate) && IsProdEnvironment)
                {
                    // Not a CDP extension in production environment so just return.
                    return false;
                }

                // This point is reached in non-production for every failing certificate. In
                // production with CanSkipRevocationCheck, it is reached only when the certificate
                // carries a CRL distribution point extension.
                using (X509Chain chain = new X509Chain())
                {
                    // Only revocation is turned off; expiry, trust anchor and the other chain
                    // rules still apply.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    isValidChain = chain.Build(certificate);
                }
            }
            catch (Exception)
            {
            }

            // Any exception leaves the result false, since the retry is reached only after Verify
            // already failed.
            return isValidChain;
        }

        /// <summary>
        /// Checks whether the certificate has a CRL distribution points extension.
        /// </summary>
        /// <param name="certificate">Certificate to be verified</param>
        /// <returns>True if CDP extension is present in the certificate</returns>
        private static bool IsCDPExtensionExists(X509Certificate2 certificate)
        {
            bool isCDPExtensionExist = false;
            try
            {
                X509ExtensionEnumerator extensionEnumerator = certificate.Extensions.GetEnumerator();
                while (extensionEnumerator.MoveNext())
                {
                    X509Extension extension = extensionEnumerator.Current;
                    if (extension != null && extension.Oid != null && extension.Oid.Value == "2.5.29.31")
                    {
                        // Matching extension found
                        isCDPExtensionExist = true;
                        break;
                    }
                }

                return isCDPExtensionExist;
            }
            catch (Exception)
            {
                // A failure while enumerating extensions reads as absent, which in production
                // stops the revocation-free retry.
                return false;
            }
        }
    }

    /// <summary>
    /// This is the instance surface of CertificateUtility. IsProdEnvironment and
    /// CanSkipRevocationCheck are static on the class and not part of this contract.
    /// </summary>
    public interface ICertificateUtility
    {
        /// <summary>
        /// Validates whether the certificate used to sign the file is valid.
        /// </summary>
        /// <param name="filePath">Specify the name of the file.</param>
        /// <param name="requiredCertificateSubjectList">Specify the required certificate subject list.</param>
        /// <returns>Returns true when certificate used to sign the file is valid. Otherwise, false.</returns>
        bool ValidateFileCertificate(string filePath, List<string> requiredCertificateSubjectList = null);

        /// <summary>
        /// Check if the signature of the executable file is trusted.
        /// </summary>
        /// <param name="filePath">Specify the executable file path.</param>
        /// <returns>True if the signature present on the file is trusted.</returns>
        bool IsExecutableFileTrusted(string filePath);

        /// <summary>
        /// Check if the URL address domain is valid.
        /// </summary>
        /// <param name="url">Specify the URL address.</param>
        /// <returns>True if the URL passed has valid domain.</returns>
        bool ValidateDomain(string url);

        /// <summary>
        /// Validates whether the URL passed is valid one.
        /// </summary>
        /// <param name="url">Specify the URL to be validated.</param>
        /// <returns>Returns true when valid URL, otherwise false.</returns>
        bool IsValidUrl(string url);

        /// <summary>
        /// Check if the URL certificate is valid.
        /// </summary>
        /// <param name="certificate">Specify the certificate.</param>
        /// <param name="sslPolicyErrors">Specify the SSL policy errors.</param>
        /// <param name="requiredCertificateSubjectList">Specify the required certificate subject list.</param>
        /// <returns>True if the URL certificate is valid.</returns>
        bool ValidateUrlCertificate(X509Certificate certificate, SslPolicyErrors sslPolicyErrors, List<string> requiredCertificateSubjectList = null);

        /// <summary>
        /// Gets the exponent from rsa key.
        /// </summary>
        /// <param name="rsaPublicKeyXml">Specify the rsa public key xml.</param>
        /// <returns>The exponent.</returns>
        string GetExponent(string rsaPublicKeyXml);

        /// <summary>
        /// Gets the modulous.
        /// </summary>
        /// <param name="rsaPublicKeyXml">Specify the rsa public key xml.</param>
        /// <returns>The modulous.</returns>
        string GetModulus(string rsaPublicKeyXml);
    }

    /// <summary>
    /// Specifies the methods for validating the subject of a certificate.
    /// </summary>
    public interface IValidateCnName
    {
        /// <summary>
        /// Validates whether the subject in the certificate is one of the allowed subjects.
        /// </summary>
        /// <param name="certificate">The certificate to be validates.</param>
        /// <param name="commonNameList">The list of allowed subject common name</param>
        /// <returns>True if the certificate is valid, otherwise false.</returns>
        bool ValidateSubject(X509Certificate certificate, List<string> commonNameList);
    }
}
