namespace Torritix.SupportAssist.Client.SecurityHelper.Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;

    /// <summary>
    /// Calls the library's checks the way a client program does.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the command given on the command line.
        /// </summary>
        /// <param name="args">Specify the command and its arguments.</param>
        /// <returns>Zero when the command ran, otherwise one.</returns>
        public static int Main(string[] args)
        {
            ICertificateUtility utility = new CertificateUtility();
            Console.WriteLine("Production lists: {0}", CertificateUtility.IsProdEnvironment);

            string command = args.Length > 0 ? args[0] : string.Empty;
            if (command == "file" && args.Length >= 2)
            {
                List<string> subjects = args.Length > 2 ? args.Skip(2).ToList() : null;
                Console.WriteLine("Trusted: {0}", utility.IsExecutableFileTrusted(args[1]));
                Console.WriteLine("Signer allowed: {0}", utility.ValidateFileCertificate(args[1], subjects));
            }
            else if (command == "url" && args.Length == 2)
            {
                Console.WriteLine("Valid URL: {0}", utility.IsValidUrl(args[1]));
            }
            else if (command == "tls" && args.Length == 4)
            {
                Console.WriteLine("Server accepted: {0}", IsServerAccepted(utility, args[1], int.Parse(args[2]), args[3]));
            }
            else if (command == "key" && args.Length == 2)
            {
                string rsaPublicKeyXml = File.ReadAllText(args[1]);
                Console.WriteLine("Exponent: {0}", utility.GetExponent(rsaPublicKeyXml));
                Console.WriteLine("Modulus: {0}", utility.GetModulus(rsaPublicKeyXml));
            }
            else
            {
                Console.WriteLine("Usage: Example.exe file PATH [SUBJECT...] | url URL | tls HOST PORT NAME | key FILE");
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Connects to a TLS server with ValidateUrlCertificate as the certificate validation callback.
        /// </summary>
        /// <param name="utility">Specify the certificate utility.</param>
        /// <param name="host">Specify the host to connect to.</param>
        /// <param name="port">Specify the port to connect to.</param>
        /// <param name="serverName">Specify the server name to authenticate.</param>
        /// <returns>True when the handshake succeeded.</returns>
        private static bool IsServerAccepted(ICertificateUtility utility, string host, int port, string serverName)
        {
            using (TcpClient client = new TcpClient(host, port))
            using (SslStream stream = new SslStream(client.GetStream(), false, (sender, certificate, chain, sslPolicyErrors) => utility.ValidateUrlCertificate(certificate, sslPolicyErrors)))
            {
                try
                {
                    stream.AuthenticateAsClient(serverName);
                    return true;
                }
                catch (AuthenticationException)
                {
                    return false;
                }
            }
        }
    }
}
