using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.SupportAssist.Client.SecurityHelper
{
    /// <summary>
    /// The class holds no state. IsAllowedName is also called directly by CertificateUtility for
    /// its first-pass simple-name check.
    /// </summary>
    public class ValidateCnName : IValidateCnName
    {
        /// <summary>
        /// Validates whether the subject in the certificate is one of the allowed subjects.
        /// </summary>
        /// <param name="certificate">The certificate to be validates.</param>
        /// <param name="commonNameList">The list of allowed subject common name</param>
        /// <returns>True if a common name in the certificate subject matches one of the allowed subjects, otherwise false.</returns>
        public bool ValidateSubject(X509Certificate certificate, List<string> commonNameList)
        {
            // Unlike the CertificateUtility methods, null arguments throw instead of returning
            // false.
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));

            if (commonNameList == null)
                throw new ArgumentNullException(nameof(commonNameList));

            string subject;
            using (X509Certificate2 certificate2 = new X509Certificate2(certificate))
            {
                // Format(true) places each relative distinguished name on its own line, which the
                // split below relies on.
                subject = certificate2.SubjectName.Format(true) ?? string.Empty;
            }

            string[] parts = subject.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string entry = part.Trim();
                if (!entry.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    continue;

                // This strips the "CN=" prefix and any surrounding quotes, so
                // CN="api.torritix.example" yields api.torritix.example.
                string commonName = entry.Substring(3).Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(commonName))
                    continue;

                foreach (string allowedName in commonNameList)
                {
                    if (!string.IsNullOrWhiteSpace(allowedName) && IsAllowedName(commonName, allowedName))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks whether the common name is the allowed name, or ends with it where a label starts; an allowed name that starts with a dot matches as a domain suffix.
        /// </summary>
        /// <param name="commonName">The common name in the certificate.</param>
        /// <param name="allowedName">The allowed subject common name.</param>
        /// <returns>True if the common name matches the allowed name, otherwise false.</returns>
        internal static bool IsAllowedName(string commonName, string allowedName)
        {
            // An allowed name without a leading dot gets one for the suffix test.
            // "torritix.example" accepts itself and "api.torritix.example" but not
            // "xtorritix.example", while ".torritix.example" rejects the bare "torritix.example".
            return commonName.Equals(allowedName, StringComparison.InvariantCultureIgnoreCase)
                || commonName.EndsWith(allowedName.StartsWith(".") ? allowedName : "." + allowedName, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
