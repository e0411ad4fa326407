/*
 * Wraps an X509Certificate2 and decodes its subject name through the Windows CryptoAPI into a map
 * from attribute OID to string value, which the typed properties then read. Each constructor ends
 * in parseDistinguishedName, which fills dictRDNs once, and nothing changes the map afterwards, so
 * the subject properties reflect the certificate given at construction. Issuer, serial, thumbprint
 * and validity dates come straight from X509Certificate2 instead. DN renders the whole map as
 * comma-joined JSON fragments and uses oid2str to attach a short name to each OID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GARDELIX.CryptoProviders.Common
{
    public class CertificateParser
    {
        /// <summary>
        /// Managed mirrors of the native structures that CryptDecodeObject writes. Field order and
        /// sizes must match the native layout, because parseDistinguishedName walks these arrays
        /// with PtrToStructure and SizeOf-based pointer arithmetic.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CERT_NAME_INFO
        {
            /// <summary>
            /// Number of CERT_RDN entries in the array that rgRDN points to.
            /// </summary>
            internal UInt32 cRDN;
            internal IntPtr rgRDN; // PCERT_RDN
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CERT_RDN
        {
            /// <summary>
            /// Number of attributes in this RDN; a multi-valued RDN holds more than one.
            /// </summary>
            internal UInt32 cRDNAttr;
            internal IntPtr rgRDNAttr; // PCERT_RDN_ATTR
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CERT_RDN_ATTR
        {
            /// <summary>
            /// Points to a null-terminated ANSI OID string, which is read with PtrToStringAnsi.
            /// </summary>
            internal IntPtr pszObjId; // LPSTR
            /// <summary>
            /// Native value-type code, passed unchanged to CertRDNValueToStr.
            /// </summary>
            internal UInt32 dwValueType;
            internal CRYPTOAPI_BLOB Value;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CRYPTOAPI_BLOB
        {
            /// <summary>
            /// Byte length and pointer of the attribute's encoded value.
            /// </summary>
            internal UInt32 cbData;
            internal IntPtr pbData; // BYTE*
        }

        private Dictionary<string, string> dictRDNs;
        private X509Certificate2 cert;

        /// <summary>
        /// Passed to CryptDecodeObject to decode DER-encoded name bytes into a CERT_NAME_INFO.
        /// </summary>
        internal const UInt32 X509_ASN_ENCODING = 0x00000001;
        internal const UInt32 X509_NAME = 7;

        /// <summary>
        /// Called twice. With a null output pointer it reports the needed size in cbStructInfo;
        /// with a buffer of that size it fills the buffer.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CryptDecodeObject(UInt32 dwCertEncodingType, UInt32 lpszStructType,
            IntPtr pbEncoded, UInt32 cbEncoded, UInt32 dwFlags, IntPtr pvStructInfo, out UInt32 cbStructInfo);

        /// <summary>
        /// With a null psz or a zero csz it returns the number of UTF-16 characters needed,
        /// including the terminator; otherwise it writes the string into psz.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern UInt32 CertRDNValueToStr(UInt32 dwValueType, ref CRYPTOAPI_BLOB pValue, IntPtr psz, UInt32 csz);

        /// <summary>
        /// Short names that oid2str attaches to OIDs in the DN output.
        /// </summary>
        const string COUNTRY_NAME = "countryName";
        const string STATE_OR_PROVINCE_NAME = "stateOrProvinceName";
        const string LOCALITY_NAME = "localityName";
        const string ORGANIZATION_NAME = "organizationName";
        const string ORGANIZATIONAL_UNIT_NAME = "organizationalUnitName";
        const string TITLE = "title";
        const string COMMON_NAME = "commonName";
        const string EMAIL_ADDRESS = "emailAddress";
        const string PHONE_NUMBER = "phoneNumber";
        const string SERIAL_NUMBER = "serialNumber";
        const string PSEUDONYM = "pseudonym";
        const string POSTAL_ADDRESS = "postalAddress";
        const string UNSTRUCTURED_NAME = "unstructuredName";
        const string SURNAME = "surname";
        const string GIVENNAME = "givenName";
        const string STREET_ADDRESS = "streetAddress";
        const string INN = "INN";
        const string INN_UL = "INN_UL";
        const string RNS_FSS = "RNS_FSS";
        const string KP_FSS = "KP_FSS";
        const string OGRN = "OGRN";
        const string SNILS = "SNILS";
        const string OGRNIP = "OGRNIP";

        /// <summary>
        /// OID-to-name table used only by DN. OIDs missing from it are still parsed and stored, but
        /// DN gives them an empty OIDCODE.
        /// </summary>
        Dictionary<string, string> oid2str =
            new Dictionary<string, string>
            {
                { "2.5.4.6", COUNTRY_NAME },
                { "2.5.4.8", STATE_OR_PROVINCE_NAME },
                { "2.5.4.7", LOCALITY_NAME },
                { "2.5.4.10", ORGANIZATION_NAME },
                { "2.5.4.11", ORGANIZATIONAL_UNIT_NAME },
                { "2.5.4.12", TITLE },
                { "2.5.4.3", COMMON_NAME },
                { "1.2.840.113549.1.9.1", EMAIL_ADDRESS },
                { "2.5.4.20", PHONE_NUMBER },
                { "2.5.4.5", SERIAL_NUMBER },
                { "2.5.4.65", PSEUDONYM },
                { "2.5.4.16", POSTAL_ADDRESS },
                { "1.2.840.113549.1.9.2", UNSTRUCTURED_NAME },
                { "2.5.4.4", SURNAME },
                { "2.5.4.42", GIVENNAME },
                { "2.5.4.9", STREET_ADDRESS },
                { "1.2.643.3.131.1.1", INN },
                { "1.2.643.100.4", INN_UL },
                { "1.2.643.3.141.1.1", RNS_FSS },
                { "1.2.643.3.141.1.2", KP_FSS },
                { "1.2.643.100.1", OGRN },
                { "1.2.643.100.3", SNILS },
                { "1.2.643.100.5", OGRNIP }
            };

        /// <summary>
        /// X509Certificate2 throws on bytes it cannot parse, so no parser object is created for bad
        /// input.
        /// </summary>
        public CertificateParser(byte[] bDERData)
        {
            cert = new X509Certificate2(bDERData);
            dictRDNs = new Dictionary<string, string>();
            parseDistinguishedName(cert.SubjectName.RawData);
        }

        /// <summary>
        /// Keeps the caller's certificate instance itself, so later Issuer, validity and thumbprint
        /// reads go through that same object.
        /// </summary>
        public CertificateParser(X509Certificate2 certificate)
        {
            cert = certificate;
            dictRDNs = new Dictionary<string, string>();
            parseDistinguishedName(cert.SubjectName.RawData);
        }

        /// <summary>
        /// Turns the PEM text into bytes via Utils.pem2der with the CERTIFICATE label, then
        /// continues as the byte-array constructor.
        /// </summary>
        public CertificateParser(string strPEMData)
            : this(Utils.pem2der(strPEMData, "CERTIFICATE"))
        {

        }

        /// <summary>
        /// Issuer text as formatted by X509Certificate2; it is not taken from the decoded subject
        /// map.
        /// </summary>
        public string Issuer
        {
            get { return cert.Issuer; }
        }

        public string CommonName
        {
            // Like every subject getter, this returns only the first occurrence of its OID, or
            // null when the subject lacks it. Repeated values stay hidden under '#'-suffixed keys.
            get
            {
                string data = null;
                dictRDNs.TryGetValue("2.5.4.3", out data);
                return data;
            }
        }

        public string Title
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("2.5.4.12", out data);
                return data;
            }
        }

        public string Surname
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("2.5.4.4", out data);
                return data;
            }
        }

        public string Organization
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("2.5.4.10", out data);
                return data;
            }
        }

        public string GivenName
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("2.5.4.42", out data);
                return data;
            }
        }

        public string Inn
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("1.2.643.3.131.1.1", out data);
                return data;
            }
        }

        public string InnUl
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("1.2.643.100.4", out data);
                return data;
            }
        }

        public string Snils
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("1.2.643.100.3", out data);
                return data;
            }
        }

        public string StateOrProvinceName
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("2.5.4.8", out data);
                return data;
            }
        }

        public string LocalityName
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("2.5.4.7", out data);
                return data;
            }
        }

        public string StreetAddress
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("2.5.4.9", out data);
                return data;
            }
        }

        public string Email
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("1.2.840.113549.1.9.1", out data);
                return data;
            }
        }

        public string PhoneNumber
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("2.5.4.20", out data);
                return data;
            }
        }

        public string OGRNValue
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("1.2.643.100.1", out data);
                return data;
            }
        }

        public string OGRNIPValue
        {
            get
            {
                string data = null;
                dictRDNs.TryGetValue("1.2.643.100.5", out data);
                return data;
            }
        }

        /// <summary>
        /// Hex thumbprint supplied by X509Certificate2, the SHA-1 hash of the encoded certificate.
        /// </summary>
        public string Fingerprint
        {
            get { return cert.Thumbprint; }
        }

        public string Serial
        {
            get { return cert.SerialNumber; }
        }

        public string SubjectKeyId
        {
            get
            {
                // Builds a new extension from the public key, which computes the identifier from
                // the key itself rather than reading any key-identifier extension stored in the
                // certificate. The true argument only marks this temporary object critical.
                var skeyId = new X509SubjectKeyIdentifierExtension(cert.PublicKey, true);
                return skeyId.SubjectKeyIdentifier;
            }
        }

        public bool NotYetValid
        {
            get
            {
                // NotBefore is in local time, so both sides are compared in UTC. The result is
                // true only while now is strictly before the start.
                return DateTime.Compare(DateTime.UtcNow, cert.NotBefore.ToUniversalTime()) < 0;
            }
        }

        public bool Expired
        {
            get
            {
                // True once now is strictly after NotAfter; at exactly NotAfter the certificate
                // does not yet count as expired.
                return DateTime.Compare(DateTime.UtcNow, cert.NotAfter.ToUniversalTime()) > 0;
            }
        }

        public bool Valid
        {
            get
            {
                // Reads the clock twice, once in each property.
                return !NotYetValid && !Expired;
            }
        }

        public DateTime NotAfter
        {
            get { return cert.NotAfter; }
        }

        public DateTime NotBefore
        {
            get { return cert.NotBefore; }
        }

        public string DN
        {
            get
            {
                var dn = new StringBuilder();
                // Every key, including '#'-suffixed duplicates, yields one object. TrimEnd removes
                // all trailing '#', so duplicates report the bare OID.
                foreach (var kv in dictRDNs)
                {
                    if (dn.Length > 0)
                    {
                        dn.Append(",");
                    }
                    // a repeated attribute is kept under its OID with '#' appended
                    string oid = kv.Key.TrimEnd('#');
                    string code = null;
                    if (!oid2str.TryGetValue(oid, out code))
                    {
                        code = "";
                    }
                    // JsonConvert.ToString quotes and escapes the value, while the OID and the
                    // code are appended without escaping.
                    dn.Append("{\"OID\":\"").Append(oid).Append("\",\"OIDCODE\":\"").Append(code).Append("\",\"VALUE\":").Append(Newtonsoft.Json.JsonConvert.ToString(kv.Value)).Append("}");
                }
                return dn.ToString();
            }
        }

        public string FIO
        {
            // Null parts concatenate as empty strings, so a missing surname gives " Given" and
            // missing both gives a single space.
            get { return Surname + " " + GivenName; }
        }

        public string Address
        {
            get
            {
                // Joins whichever of state, locality and street exist, with the first two each
                // followed by a space. State and locality alone give "State City " with a trailing
                // space; none of them gives an empty string.
                StringBuilder sb = new StringBuilder();
                if (StateOrProvinceName != null)
                {
                    sb.Append(StateOrProvinceName);
                    sb.Append(' ');
                }
                if (LocalityName != null)
                {
                    sb.Append(LocalityName);
                    sb.Append(' ');
                }
                if (StreetAddress != null)
                {
                    sb.Append(StreetAddress);
                }
                return sb.ToString();
            }
        }

        void parseDistinguishedName(byte[] rawData)
        {
            // CryptDecodeObject takes a raw pointer, so the managed name bytes are copied to
            // unmanaged memory, which is freed at the end.
            var ptrData = Marshal.AllocHGlobal(rawData.Length);
            Marshal.Copy(rawData, 0, ptrData, rawData.Length);
            var pinfo = IntPtr.Zero;
            UInt32 cbInfo = 0;
            // The first call passes a null buffer only to learn the decoded size. If decoding
            // fails or reports zero, nothing is added to dictRDNs.
            if (CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, ptrData, (uint)rawData.Length, 0, IntPtr.Zero, out cbInfo) && cbInfo > 0)
            {
                // выделяем память
                var ptrInfo = Marshal.AllocHGlobal((int)cbInfo);
                // получаем структуру CERT_NAME_INFO
                if (CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, ptrData, (uint)rawData.Length, 0, ptrInfo, out cbInfo) && cbInfo > 0)
                {
                    // The decoded structure and every RDN and attribute array it points to live
                    // inside ptrInfo, so all reads must happen before ptrInfo is freed.
                    var ni = (CERT_NAME_INFO)Marshal.PtrToStructure(ptrInfo, typeof(CERT_NAME_INFO));
                    for (var i = 0; i < (int)ni.cRDN; i++)
                    {
                        // Element i of the native array sits i * SizeOf(CERT_RDN) bytes past
                        // rgRDN; the attribute loop below uses the same arithmetic.
                        var prdn = IntPtr.Add(ni.rgRDN, i * Marshal.SizeOf(typeof(CERT_RDN)));
                        var crdn = (CERT_RDN)Marshal.PtrToStructure(prdn, typeof(CERT_RDN));
                        for (int j = 0; j < crdn.cRDNAttr; j++)
                        {
                            var pattr = IntPtr.Add(crdn.rgRDNAttr, j * Marshal.SizeOf(typeof(CERT_RDN_ATTR)));
                            var ca = (CERT_RDN_ATTR)Marshal.PtrToStructure(pattr, typeof(CERT_RDN_ATTR));
                            string value = "";
                            // Value type 5 is read directly from pbData as an ANSI string; every
                            // other type is rendered by CertRDNValueToStr.
                            if (ca.dwValueType == 5)
                            {
                                value = Marshal.PtrToStringAnsi(ca.Value.pbData);
                            }
                            else
                            {
                                // The sizing call returns a character count that includes the
                                // terminator, so the buffer holds that many UTF-16 units at two
                                // bytes each.
                                var length = CertRDNValueToStr(ca.dwValueType, ref ca.Value, IntPtr.Zero, 0);
                                var ptrValue = Marshal.AllocHGlobal((int)length * 2);
                                length = CertRDNValueToStr(ca.dwValueType, ref ca.Value, ptrValue, length);
                                value = Marshal.PtrToStringUni(ptrValue);
                                Marshal.FreeHGlobal(ptrValue);
                            }
                            var oid = Marshal.PtrToStringAnsi(ca.pszObjId);
                            while (dictRDNs.ContainsKey(oid))
                            {
                                oid += "#";
                            }
                            dictRDNs.Add(oid, value);
                        }
                    }
                }
                // Freed only after every string has been copied into managed memory.
                Marshal.FreeHGlobal(ptrInfo);
            }
            Marshal.FreeHGlobal(ptrData);
        }
    }
}
