/*
 * Turns a PEM certificate request into a few values: the subject's attributes keyed by OID, a
 * SHA-1 hash of the whole DER request, and a SHA-1 hash of the subject public key info after
 * re-encoding it. The nested CertificateRequest does all the work in its constructor through
 * crypt32's CryptDecodeObject and CryptEncodeObject. Each call is made twice: first with a null
 * buffer to learn the size, then with a buffer of that size. The outer RequestParser only converts
 * PEM to DER and looks up fixed OIDs in the decoded subject.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace GARDELIX.CryptoProviders.Common
{
    public class RequestParser
    {
        /// <summary>
        /// Decodes the DER bytes once, in its constructor, and keeps the results in three fields
        /// that the properties only read.
        /// </summary>
        private class CertificateRequest
        {
            /// <summary>
            /// These structs mirror native CryptoAPI layouts so that Marshal.PtrToStructure can
            /// read memory crypt32 fills. The field order and types must match the native
            /// definitions, or every later field reads the wrong offset.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CRYPTOAPI_BLOB
            {
                internal uint cbData;
                internal IntPtr pbData;
            }

            /// <summary>
            /// Subject holds the still-encoded name, which parseDistinguishedName decodes in a
            /// second step.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CERT_REQUEST_INFO
            {
                internal uint dwVersion;
                internal CRYPTOAPI_BLOB Subject;
                internal CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
                internal uint cAttribute;
                internal IntPtr rgAttribute;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CERT_PUBLIC_KEY_INFO
            {
                internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;
                internal CRYPT_BIT_BLOB PublicKey;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CRYPT_ALGORITHM_IDENTIFIER
            {
                internal IntPtr pszObjId;
                internal CRYPTOAPI_BLOB Parameters;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CRYPT_BIT_BLOB
            {
                internal uint cbData;
                internal IntPtr pbData;
                /// <summary>
                /// Number of padding bits in the last byte of the key.
                /// </summary>
                internal uint cUnusedBits;
            }

            /// <summary>
            /// Points to an array of cRDN CERT_RDN entries, each pointing to cRDNAttr CERT_RDN_ATTR
            /// entries; parseDistinguishedName walks both levels.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CERT_NAME_INFO
            {
                internal uint cRDN;
                internal IntPtr rgRDN;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CERT_RDN
            {
                internal uint cRDNAttr;
                internal IntPtr rgRDNAttr;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CERT_RDN_ATTR
            {
                internal IntPtr pszObjId;
                internal uint dwValueType;
                internal CRYPTOAPI_BLOB Value;
            }

            /// <summary>
            /// The structure-type constants go in the lpszStructType argument, where crypt32
            /// accepts small integers in place of an OID string.
            /// </summary>
            internal const uint X509_ASN_ENCODING = 0x00000001;
            internal const uint X509_CERT_REQUEST_TO_BE_SIGNED = 4;
            internal const uint X509_PUBLIC_KEY_INFO = 8;
            internal const uint X509_NAME = 7;

            [DllImport("crypt32.dll", EntryPoint = "CryptDecodeObject", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool CryptDecodeObject([In] uint dwCertEncodingType, [In] uint lpszStructType, [In] IntPtr pbEncoded, [In] uint cbEncoded, [In] uint dwFlags, [Out] IntPtr pvStructInfo, [Out] out uint cbStructInfo);
            [DllImport("crypt32.dll", EntryPoint = "CryptEncodeObject", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern bool CryptEncodeObject([In] uint dwCertEncodingType, [In] uint lpszStructType, [In] IntPtr pvStructInfo, [In, Out] IntPtr pbEncoded, [Out] out uint pcbEncoded);
            [DllImport("crypt32.dll", EntryPoint = "CertRDNValueToStr", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern uint CertRDNValueToStr(uint dwValueType, ref CRYPTOAPI_BLOB pValue, IntPtr psz, uint csz);

            /// <summary>
            /// requestFingerprint is set in every constructed instance; pubkeyFingerprint stays
            /// null when decoding or re-encoding the key fails.
            /// </summary>
            private byte[] requestFingerprint;
            private byte[] pubkeyFingerprint;
            Dictionary<string, string> dictRDNs;


            /// <summary>
            /// Decodes an encoded X.509 name and adds every attribute of every RDN to dictRDNs. If
            /// either decode call fails, it returns and leaves the dictionary as it was.
            /// </summary>
            private void parseDistinguishedName(IntPtr nameBlob, uint nameBlobSize)
            {
                IntPtr distinguishedName = IntPtr.Zero;
                uint distinguishedNameSize = 0;

                // With a null output buffer the call only reports the size the decoded structure
                // needs.
                if (!CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, nameBlob, nameBlobSize, 0, IntPtr.Zero, out distinguishedNameSize) || distinguishedNameSize <= 0)
                {
                    return;
                }

                IntPtr pvOIDInfo = Marshal.AllocHGlobal((int)distinguishedNameSize);
                if (!CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, nameBlob, nameBlobSize, 0, pvOIDInfo, out distinguishedNameSize) || distinguishedNameSize <= 0)
                {
                    Marshal.FreeHGlobal(pvOIDInfo);
                    return;
                }

                try
                {
                    CERT_NAME_INFO cname = (CERT_NAME_INFO)Marshal.PtrToStructure(pvOIDInfo, typeof(CERT_NAME_INFO));

                    for (int i = 0; i < cname.cRDN; i++)
                    {
                        // The native arrays are contiguous, so the i-th element sits at base plus
                        // i times the managed size of the struct.
                        IntPtr pRDN = IntPtr.Add(cname.rgRDN, i * Marshal.SizeOf(typeof(CERT_RDN)));
                        CERT_RDN rdn = (CERT_RDN)Marshal.PtrToStructure(pRDN, typeof(CERT_RDN));
                        for (int j = 0; j < rdn.cRDNAttr; j++)
                        {
                            IntPtr pRdnAttr = IntPtr.Add(rdn.rgRDNAttr, j * Marshal.SizeOf(typeof(CERT_RDN_ATTR)));
                            CERT_RDN_ATTR rdnAttr = (CERT_RDN_ATTR)Marshal.PtrToStructure(pRdnAttr, typeof(CERT_RDN_ATTR));

                            string attrValue = "";
                            // IA5 values are read straight from the raw value bytes as a narrow
                            // string, with no conversion call.
                            if (rdnAttr.dwValueType == 5) // CERT_RDN_IA5_STRING = 5
                            {
                                attrValue = Marshal.PtrToStringAnsi(rdnAttr.Value.pbData);
                            }
                            else
                            {
                                // A null buffer makes this call return the character count used for
                                // the second call; the buffer holds two bytes a character.
                                uint cbValue = CertRDNValueToStr(rdnAttr.dwValueType, ref rdnAttr.Value, IntPtr.Zero, 0);
                                IntPtr pszValue = Marshal.AllocHGlobal((int)cbValue * 2);
                                CertRDNValueToStr(rdnAttr.dwValueType, ref rdnAttr.Value, pszValue, cbValue);
                                attrValue = Marshal.PtrToStringUni(pszValue);
                                Marshal.FreeHGlobal(pszValue);
                            }
                            // a repeated attribute is kept under its OID with '#' appended
                            string oid = Marshal.PtrToStringAnsi(rdnAttr.pszObjId);
                            while (dictRDNs.ContainsKey(oid))
                            {
                                oid += "#";
                            }
                            dictRDNs.Add(oid, attrValue);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pvOIDInfo);
                }
            }

            public Dictionary<string, string> Subject
            {
                get
                {
                    return dictRDNs;
                }
            }
            public string RequestFingerprint
            {
                get
                {
                    return BitConverter.ToString(requestFingerprint).Replace("-", "");
                }
            }

            public string PublicKeyFingerprint
            {
                get
                {
                    return pubkeyFingerprint == null ? null : BitConverter.ToString(pubkeyFingerprint).Replace("-", "");
                }
            }
            /// <summary>
            /// Copies the DER into native memory, hashes it, decodes the request info, re-encodes
            /// and hashes the public key info, then parses the subject. If decoding fails, Subject
            /// stays empty and PublicKeyFingerprint stays null.
            /// </summary>
            public CertificateRequest(byte[] data)
            {
                IntPtr pCertReqBlob = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, pCertReqBlob, data.Length);
                IntPtr pvStructInfo = IntPtr.Zero;
                uint cbStructInfo = 0;

                SHA1Managed hasher = new SHA1Managed();
                // The request hash is taken before any decoding, so it exists even when the bytes
                // do not decode.
                requestFingerprint = hasher.ComputeHash(data);
                dictRDNs = new Dictionary<string, string>();

                try
                {
                    if (CryptDecodeObject(X509_ASN_ENCODING, X509_CERT_REQUEST_TO_BE_SIGNED, pCertReqBlob, (uint)data.Length, 0, IntPtr.Zero, out cbStructInfo) &&
                        cbStructInfo > 0)
                    {
                        pvStructInfo = Marshal.AllocHGlobal((int)cbStructInfo);

                        if (CryptDecodeObject(X509_ASN_ENCODING, X509_CERT_REQUEST_TO_BE_SIGNED, pCertReqBlob, (uint)data.Length, 0, pvStructInfo, out cbStructInfo) &&
                            cbStructInfo > 0)
                        {
                            CERT_REQUEST_INFO crinfo = (CERT_REQUEST_INFO)Marshal.PtrToStructure(pvStructInfo, typeof(CERT_REQUEST_INFO));
                            // Reset because the same variable now receives the size reported by
                            // CryptEncodeObject.
                            cbStructInfo = 0;

                            IntPtr ppki = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CERT_PUBLIC_KEY_INFO)));
                            // The copied struct still holds pointers into pvStructInfo, so that
                            // buffer must stay allocated until encoding is done; the finally block
                            // frees it only afterwards.
                            Marshal.StructureToPtr(crinfo.SubjectPublicKeyInfo, ppki, true);

                            if (CryptEncodeObject(X509_ASN_ENCODING, X509_PUBLIC_KEY_INFO, ppki, IntPtr.Zero, out cbStructInfo) && cbStructInfo > 0)
                            {
                                IntPtr pData = Marshal.AllocHGlobal((int)cbStructInfo);
                                CryptEncodeObject(X509_ASN_ENCODING, X509_PUBLIC_KEY_INFO, ppki, pData, out cbStructInfo);

                                byte[] publicKeyBytes = new byte[cbStructInfo];
                                Marshal.Copy(pData, publicKeyBytes, 0, (int)cbStructInfo);
                                Marshal.FreeHGlobal(pData);

                                pubkeyFingerprint = hasher.ComputeHash(publicKeyBytes);
                            }
                            Marshal.FreeHGlobal(ppki);
                            // Subject.pbData also points into pvStructInfo, so this call must run
                            // before the finally block frees it.
                            parseDistinguishedName(crinfo.Subject.pbData, crinfo.Subject.cbData);
                        }
                    }
                }
                finally
                {
                    // the buffers go on every path, also when parsing the name throws
                    Marshal.FreeHGlobal(pvStructInfo);
                    Marshal.FreeHGlobal(pCertReqBlob);
                }
            }
        }

        private CertificateRequest req;
        /// <summary>
        /// Extracts the DER between the CERTIFICATE REQUEST markers and decodes it at once. A
        /// missing marker throws from pem2der.
        /// </summary>
        public RequestParser(string strPEMData)
        {
            req = new CertificateRequest(Utils.pem2der(strPEMData, "CERTIFICATE REQUEST"));
        }

        public string CommonName {
            get
            {
                string commonName = null;
                // TryGetValue leaves null when the subject has no attribute with this OID; the
                // getters below behave the same way.
                req.Subject.TryGetValue("2.5.4.3", out commonName);
                return commonName;
            }
        }

        public string Organization 
        {
            get
            {
                string organization;
                req.Subject.TryGetValue("2.5.4.10", out organization);
                return organization;
            }
        }

        public string Title
        {
            get
            {
                string title;
                req.Subject.TryGetValue("2.5.4.12", out title);
                return title;
            }
        }

        public string RequestFingerprint
        {
            get
            {
                return req.RequestFingerprint;
            }
        }

        /// <summary>
        /// Returns the uppercase hex SHA-1 of the DER-encoded subject public key info, or null if
        /// the key info could not be encoded.
        /// </summary>
        public string SubjectKeyId
        {
            get
            {
                return req.PublicKeyFingerprint;
            }
        }
    }
}
