using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace CyteVo.Licensing {

    /// <summary>
    /// Is this product licensed on this processor?
    ///
    /// A licence is a file per product in the same two folders as the
    /// log, holding the Ed25519 signature (base64) of
    /// "FF-LIC|product|mac", checked against FfPublicKey. A file that is
    /// missing, malformed or does not verify means "not licensed".
    ///
    /// Nothing in this file throws.
    /// </summary>
    internal static class FfLicense {

        private const string Folder = "lc";

        /// <summary>
        /// The MAC of the first interface that is up, is not loopback and
        /// has one, as 12 lower-case hex digits; "" when there is none.
        /// </summary>
        public static string ProcessorMac()
        {
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != OperationalStatus.Up
                        || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) { continue; }

                    byte[] mac = n.GetPhysicalAddress().GetAddressBytes();
                    if (mac.Length == 0) { continue; }

                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in mac) { sb.Append(b.ToString("x2")); }
                    return sb.ToString();
                }
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// True when a licence file for the product verifies for this
        /// processor.
        /// </summary>
        public static bool Licensed(int product)
        {
            string mac = ProcessorMac();
            if (string.IsNullOrEmpty(mac)) { return false; }

            byte[] message = Encoding.ASCII.GetBytes("FF-LIC|" + product + "|" + mac);
            foreach (string dir in FfWake.Dirs)
            {
                try
                {
                    string file = Path.Combine(Path.Combine(dir, Folder), product + ".dat");
                    if (!File.Exists(file)) { continue; }

                    byte[] signature = Convert.FromBase64String(File.ReadAllText(file).Trim());
                    Ed25519Signer verifier = new Ed25519Signer();
                    verifier.Init(false, new Ed25519PublicKeyParameters(FfPublicKey.Bytes, 0));
                    verifier.BlockUpdate(message, 0, message.Length);
                    if (verifier.VerifySignature(signature)) { return true; }
                }
                catch (Exception) { }
            }
            return false;
        }
    }
}
