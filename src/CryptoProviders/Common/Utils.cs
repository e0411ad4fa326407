/*
 * Static helpers for the providers: OID encoding to and from DER content bytes, PEM wrapping and
 * unwrapping, hex and Base64 conversion, SHA-1 fingerprints, random strings and IDs, and access to
 * a per-user registry key. The methods are independent apart from a few that call each other, such
 * as Fingerprint through ByteArrayToString and HexStr2Base64 through HexStr2Bytes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace GARDELIX.CryptoProviders.Common
{
    public class Utils
    {
        /// <summary>
        /// Encodes a dotted OID as DER content bytes. The first two arcs share one byte, first
        /// times 40 plus second, and each later arc is written in base 128. For example, "1.2.200"
        /// gives 2A 81 48, and with bAddAsnTag the result is 06 03 2A 81 48. Input with fewer than
        /// two arcs gives an empty array.
        /// </summary>
        public static byte[] oid2bytes(string oid, bool bAddAsnTag)
        {
            List<byte> buf = new List<byte>();
            string[] parts = oid.Split('.');
            if (parts.Length < 2)
            {
                return buf.ToArray();
            }

            buf.Add((byte)(Convert.ToByte(parts[0]) * 40 + Convert.ToByte(parts[1])));
            for (int i = 2; i < parts.Length; i++)
            {
                int n = Convert.ToInt32(parts[i]);
                // The stack reverses the 7-bit groups, which are produced low group first. Every
                // group except the last written one gets the high bit: 200 becomes 81 48, and
                // 16384 becomes 81 80 00.
                if (n > 127)
                {
                    Stack<byte> neg = new Stack<byte>();

                    while (n > 127)
                    {
                        byte b128f = (byte)(n & 0x7f);
                        n >>= 7;
                        if (neg.Count > 0)
                        {
                            b128f |= 0x80;
                        }
                        neg.Push(b128f);
                    }
                    neg.Push((byte)(n | 0x80));
                    buf.AddRange(neg);
                }
                else
                {
                    buf.Add((byte)(n & 0xFF));
                }
            }
            if (bAddAsnTag)
            {
                // Inserting the length first and then the tag at index 0 leaves the order tag,
                // length, content.
                buf.Insert(0, (byte)(buf.Count & 0xFF));
                buf.Insert(0, 0x06);
            }
            return buf.ToArray();
        }

        public static string oid2der(string oid, bool bAddAsnTag)
        {
            StringBuilder strb = new StringBuilder();
            foreach (byte b in oid2bytes(oid, bAddAsnTag))
            {
                if (strb.Length > 0)
                {
                    strb.Append(":");
                }
                strb.Append(string.Format("{0:X2}", b));
            }
            return strb.ToString();
        }

        /// <summary>
        /// Reverses oid2bytes. With bHasAsnTag, it returns null unless the input starts with 06 and
        /// its length byte covers exactly the rest of the array.
        /// </summary>
        public static string der2oid(byte[] oid, bool bHasAsnTag)
        {
            if (bHasAsnTag)
            {
                if (oid[0] != 0x06 || oid.Length != oid[1]+2)
                {
                    return null;
                }
                oid = oid.Skip(2).ToArray();
            }

            var strb = new StringBuilder();
            strb.Append(oid[0] / 40).Append(".").Append(oid[0] % 40);
            int n = 0;
            foreach (byte b in oid.Skip(1))
            {
                // A set high bit means more groups follow, so the value shifts left by 7; a clear
                // bit ends the arc. For 81 48: 1 shifted gives 128, then plus 72 gives 200.
                if ((b & 0x80) > 0)
                {
                    n += b & 0x7f;
                    n = n << 7;
                }
                else
                {
                    n += b & 0x7f;
                    strb.Append(".").Append(Convert.ToString(n));
                    n = 0;
                }
            }
            return strb.ToString();
        }

        /// <summary>
        /// Wraps the Base64 of the DER in BEGIN and END lines, breaking it into lines of width
        /// characters. Every Base64 line ends in a newline; the END line does not.
        /// </summary>
        public static string der2pem(byte[] der, string what, int width = 64)
        {
            string strb64 = Convert.ToBase64String(der);
            StringBuilder strb = new StringBuilder();
            strb.Append("-----BEGIN ").Append(what).Append("-----\n");
            while (strb64.Length > 0)
            {
                if (strb64.Length > width)
                {
                    strb.Append(strb64.Substring(0, width)).Append("\n");
                    strb64 = strb64.Substring(width);
                }
                else
                {
                    strb.Append(strb64).Append("\n");
                    break;
                }
            }
            strb.Append("-----END ").Append(what).Append("-----");

            return strb.ToString();
        }

        public static byte[] pem2der(string pem, string what)
        {
            // Takes the text between the BEGIN and END markers for the given label.
            // Convert.FromBase64String skips the embedded line breaks.
            string base64 = pem.Split(new string[]{ "-----BEGIN " + what + "-----" }, StringSplitOptions.None)[1].Split(new string[] { "-----END " + what + "-----" }, StringSplitOptions.None)[0];
            return Convert.FromBase64String(base64);
        }

        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }

        public static string Fingerprint(byte[] bytes)
        {
            SHA1Managed sha1 = new SHA1Managed();
            return ByteArrayToString(sha1.ComputeHash(bytes));
        }

        /// <summary>
        /// Returns null instead of throwing for any bad or null input.
        /// </summary>
        public static byte[] Base64Decode(string strBase64EncodedString)
        {
            try
            {
                return Convert.FromBase64String(strBase64EncodedString);
            }
            catch { }
            return null;
        }

        public static RegistryKey GetCARegistryKey()
        {
            string strRegistry = "Software\\GARDELIX\\CA";
            // Opens the key under the current user with write access, creating it when it does not
            // exist yet.
            RegistryKey rkConfig = Registry.CurrentUser.OpenSubKey(strRegistry, true);

            if (rkConfig == null)
            {
                rkConfig = Registry.CurrentUser.CreateSubKey(strRegistry);
            }
            return rkConfig;
        }

        public static string GenerateRandomString(int length = 8, string alphabet = "0123456789ABCDEF")
        {
            var rng = new System.Security.Cryptography.RNGCryptoServiceProvider();

            byte[] data = new byte[length];
            StringBuilder result = new StringBuilder();
            rng.GetBytes(data);

            int len = alphabet.Length;
            foreach (byte b in data)
            {
                // Each random byte picks one character by modulo. With the default 16-character
                // alphabet, 256 divides evenly, so each character is equally likely.
                result.Append(alphabet[b % len]);
            }
            return result.ToString();
        }

        public static string TruncateString(string str, int head = 4, int tail = 4)
        {
            if (str == null) return "";

            // Strings no longer than head plus tail plus the three dots come back unchanged. With
            // the defaults, a 12-character "abcdefghijkl" becomes "abcd...ijkl".
            if (head + tail + 3 > str.Length)
            {
                return str;
            }

            return str.Substring(0, head) + "..." + str.Substring(str.Length - tail);
        }

        public static string GenerateContainerId()
        {
            // The first 6 bytes of a new GUID, as 12 uppercase hex characters.
            return BitConverter.ToString(Guid.NewGuid().ToByteArray(), 0, 6).Replace("-", "");
        }

        public static string HexStr2Base64(string hex)
        {
            return Convert.ToBase64String(HexStr2Bytes(hex));
        }

        public static byte[] HexStr2Bytes(string hex)
        {
            // Reads two hex characters per byte; an odd final character is dropped because the
            // length is divided with truncation.
            byte[] buf = new byte[hex.Length/2];
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return buf;
        }
    }
}
