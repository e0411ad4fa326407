using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace GARDELIX.CryptoProviders.PKCS11Tokens
{
    /// <summary>
    /// The token libraries' own extension functions (C_EX_*): a PKCS#10 request made and signed on
    /// the token, a PKCS#7 signature made on the token, and the reader serial of a JaCarta slot.
    /// Each call goes to the same module file that the PKCS#11 session was opened with.
    /// </summary>
    internal static class VendorExtensions
    {
        const string RUTOKEN = "rtPKCS11ECP.dll";
        const string JACARTA = "jcPKCS11-2.dll";

        [DllImport(RUTOKEN, EntryPoint = "C_EX_CreateCSR")]
        static extern ulong RtCreateCSR(ulong session, ulong publicKey, string[] dn, ulong dnLength, out IntPtr csr, out ulong csrLength,
            ulong privateKey, string[] attributes, ulong attributesLength, string[] extensions, ulong extensionsLength);

        [DllImport(RUTOKEN, EntryPoint = "C_EX_PKCS7Sign")]
        static extern ulong RtPKCS7Sign(ulong session, byte[] data, ulong length, ulong certificate, out IntPtr envelope, out ulong envelopeLength,
            ulong privateKey, IntPtr certificates, ulong certificatesLength, ulong flags);

        [DllImport(RUTOKEN, EntryPoint = "C_EX_FreeBuffer")]
        static extern ulong RtFreeBuffer(IntPtr buffer);

        [DllImport(JACARTA, EntryPoint = "C_EX_CreateCSR")]
        static extern ulong JcCreateCSR(ulong session, ulong publicKey, string[] dn, ulong dnLength, out IntPtr csr, out ulong csrLength,
            ulong privateKey, string[] attributes, ulong attributesLength, string[] extensions, ulong extensionsLength);

        [DllImport(JACARTA, EntryPoint = "C_EX_PKCS7Sign")]
        static extern ulong JcPKCS7Sign(ulong session, byte[] data, ulong length, ulong certificate, out IntPtr envelope, out ulong envelopeLength,
            ulong privateKey, IntPtr certificates, ulong certificatesLength, ulong flags);

        [DllImport(JACARTA, EntryPoint = "C_EX_FreeBuffer")]
        static extern ulong JcFreeBuffer(IntPtr buffer);

        [DllImport(JACARTA, EntryPoint = "C_EX_GetReaderSerial")]
        static extern ulong JcGetReaderSerial(ulong slotId, string readerName, StringBuilder serial, ref ulong serialLength);

        /// <summary>
        /// Flattens a dictionary into the key, value, key, value ... list the library takes.
        /// </summary>
        static string[] Pairs(Dictionary<string, string> values)
        {
            var result = new List<string>();
            foreach (var kv in values)
            {
                result.Add(kv.Key);
                result.Add(kv.Value);
            }
            return result.ToArray();
        }

        static void Check(ulong rv, string function)
        {
            if (rv != 0)
                throw new Pkcs11Exception(function, (CKR)rv);
        }

        /// <summary>
        /// Copies a buffer the library allocated and hands it back to be freed.
        /// </summary>
        static byte[] Take(IntPtr buffer, ulong length, Func<IntPtr, ulong> free)
        {
            try
            {
                byte[] result = new byte[length];
                Marshal.Copy(buffer, result, 0, (int)length);
                return result;
            }
            finally
            {
                free(buffer);
            }
        }

        public static byte[] CreateCSR_Rutoken2(this Session session, Dictionary<string, string> dn, Dictionary<string, string> attrs,
            Dictionary<string, string> exts, ObjectHandle priv, ObjectHandle pub)
        {
            string[] d = Pairs(dn), a = Pairs(attrs), e = Pairs(exts);
            Check(RtCreateCSR(session.SessionId, pub.ObjectId, d, (ulong)d.Length, out IntPtr csr, out ulong length,
                priv.ObjectId, a, (ulong)a.Length, e, (ulong)e.Length), "C_EX_CreateCSR");
            return Take(csr, length, RtFreeBuffer);
        }

        public static byte[] CreateCSR_Jacarta2(this Session session, Dictionary<string, string> dn, Dictionary<string, string> attrs,
            Dictionary<string, string> exts, ObjectHandle priv, ObjectHandle pub)
        {
            string[] d = Pairs(dn), a = Pairs(attrs), e = Pairs(exts);
            Check(JcCreateCSR(session.SessionId, pub.ObjectId, d, (ulong)d.Length, out IntPtr csr, out ulong length,
                priv.ObjectId, a, (ulong)a.Length, e, (ulong)e.Length), "C_EX_CreateCSR");
            return Take(csr, length, JcFreeBuffer);
        }

        /// <summary>
        /// flags 1: a detached signature, the data is not enclosed.
        /// </summary>
        public static byte[] PKCS7Sign_Rutoken2(this Session session, byte[] data, ObjectHandle cert, ObjectHandle priv, uint flags)
        {
            Check(RtPKCS7Sign(session.SessionId, data, (ulong)data.Length, cert.ObjectId, out IntPtr envelope, out ulong length,
                priv.ObjectId, IntPtr.Zero, 0, flags), "C_EX_PKCS7Sign");
            return Take(envelope, length, RtFreeBuffer);
        }

        public static byte[] PKCS7Sign_Jacarta2(this Session session, byte[] data, ObjectHandle cert, ObjectHandle priv, uint flags)
        {
            Check(JcPKCS7Sign(session.SessionId, data, (ulong)data.Length, cert.ObjectId, out IntPtr envelope, out ulong length,
                priv.ObjectId, IntPtr.Zero, 0, flags), "C_EX_PKCS7Sign");
            return Take(envelope, length, JcFreeBuffer);
        }

        /// <summary>
        /// The serial of the reader behind the slot; null when the library knows none.
        /// </summary>
        public static string Jacarta2_GetReaderSerial(this Slot slot, string slotDescription)
        {
            var serial = new StringBuilder(256);
            ulong length = (ulong)serial.Capacity;
            if (JcGetReaderSerial(slot.SlotId, slotDescription.Trim(), serial, ref length) != 0)
                return null;
            return serial.ToString();
        }
    }
}
