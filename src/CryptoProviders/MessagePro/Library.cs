/*
 * Wraps a native cryptographic DLL through P/Invoke for PSE creation and copying, key generation,
 * certificate requests, certificate parsing, fingerprints and buffer signing. Most public methods
 * marshal their arguments, call one native entry point and pass its integer result to checkThrow,
 * which turns any nonzero code into an exception whose text comes from the errors table. Entry
 * points that return pointers report failure with a null pointer instead, and the wrapper then
 * reads the library's last error code. Fingerprint, certificate-info and signing results are
 * copied into managed strings or arrays and then released through the native FreeBuffer or
 * FreeCertificateInfo. Password arguments arrive as MaskedBuffer objects, are copied into
 * zero-terminated unmanaged buffers, and are passed to MaskedBuffer.Destroy once the call returns
 * or throws.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Runtime.InteropServices;

namespace GARDELIX.CryptoProviders.MessagePro
{
    /// <summary>
    /// Holds no instance fields, so every instance shares the static errors table and whatever
    /// state the native library keeps. The wrappers and checkThrow are instance methods, so a
    /// Library object is needed to call them even though it carries nothing of its own.
    /// </summary>
    public class Library
    {
        /// <summary>
        /// Groups the algorithm names, selector values, bit flags, OIDs and length limits that
        /// callers hand to the wrappers. No code in Library itself reads any of these constants;
        /// they matter only at the call sites. Being internal, they are visible only inside this
        /// assembly.
        /// </summary>
        internal static class Defines
        {
            /// <summary>
            /// Key algorithm names are plain strings. They suit SetNewKeysAlgorithm, which forwards
            /// its string unchanged to the native side, so a misspelt name is caught only by the
            /// native code and reported through checkThrow.
            /// </summary>
            public const string MP_KEY_ALG_NAME_ECR3410 = "ECR3410";
            public const string MP_KEY_ALG_NAME_ECR3410_CP = "ECR3410-CP";
            public const string MP_KEY_ALG_NAME_ECR3410_CP_B = "CryptoPro-GostR3410-2001-B-ParamSet";
            public const string MP_KEY_ALG_NAME_ECR3410_CP_C = "CryptoPro-GostR3410-2001-C-ParamSet";
            public const string MP_KEY_ALG_NAME_ECR3410_CP_EX_A = "CryptoPro-GostR3410-2001-XchA-ParamSet";
            public const string MP_KEY_ALG_NAME_ECR3410_CP_EX_B = "CryptoPro-GostR3410-2001-XchB-ParamSet";
            public const string MP_KEY_ALG_NAME_GOST_2012_256 = "GOST3410-2012-256-A-ParamSet";
            public const string MP_KEY_ALG_NAME_GOST_2012_256_B = "GOST3410-2012-256-B-ParamSet";
            public const string MP_KEY_ALG_NAME_GOST_2012_256_C = "GOST3410-2012-256-C-ParamSet";
            public const string MP_KEY_ALG_NAME_GOST_2012_256_EX_A = "GOST3410-2012-256-XchA-ParamSet";
            public const string MP_KEY_ALG_NAME_GOST_2012_256_EX_B = "GOST3410-2012-256-XchB-ParamSet";
            public const string MP_KEY_ALG_NAME_GOST_2012_512 = "GOST3410-2012-512-A-ParamSet";
            public const string MP_KEY_ALG_NAME_GOST_2012_512_B = "GOST3410-2012-512-B-ParamSet";
            public const string MP_KEY_ALG_NAME_GOST_12_256 = "GOST3410-12-256";
            public const string MP_KEY_ALG_NAME_GOST_12_512 = "GOST3410-12-512";
            public const string MP_KEY_ALG_NAME_RSA = "RSA";
            public const string MP_KEY_ALG_NAME_DSA = "DSA";
            /// <summary>
            /// Cipher and hash algorithm names follow, again as plain strings passed through
            /// unchanged.
            /// </summary>
            public const string MP_CIPHER_ALG_NAME_RUS_GAMMAR = "RUS-GAMMAR";
            public const string MP_CIPHER_ALG_NAME_RUS_GAMMAR_CP = "RUS-GAMMAR-CP";
            public const string MP_CIPHER_ALG_NAME_DES_EDE3_CBC = "DES-EDE3-CBC";
            public const string MP_HASH_ALG_NAME_RUS_HASH = "RUS-HASH";
            public const string MP_HASH_ALG_NAME_RUS_HASH_CP = "RUS-HASH-CP";
            public const string MP_HASH_ALG_NAME_GOST_2012_256 = "GOST3411-12-256";
            public const string MP_HASH_ALG_NAME_GOST_2012_512 = "GOST3411-12-512";
            public const string MP_HASH_ALG_NAME_SHA1 = "SHA1";
            public const string MP_HASH_ALG_NAME_SHA256 = "SHA256";
            public const string MP_HASH_ALG_NAME_SHA384 = "SHA384";
            public const string MP_HASH_ALG_NAME_SHA512 = "SHA512";
            public const string MP_HASH_ALG_NAME_MD5 = "MD5";
            /// <summary>
            /// Token selectors 1 to 3 are distinct values rather than bits, so only one of them can
            /// be chosen at a time.
            /// </summary>
            public const int MP_TOKEN_LABEL = 1;
            public const int MP_TOKEN_SERIAL_NUMBER = 2;
            public const int MP_TOKEN_SLOT_NAME = 3;
            /// <summary>
            /// Name-output formats are 0 and 1; 0 is also the default value of an uninitialised
            /// int, so forgetting to set one selects RFC2253.
            /// </summary>
            public const int MP_X509_NAME_FORMAT_RFC2253 = 0;
            public const int MP_X509_NAME_FORMAT_MESPRO = 1;
            public const int PSE_FAIL_IF_EXISTS = 1;
            public const int MP_CON_PKEY_DONT_ENC_BY_PSW = 1;
            /// <summary>
            /// Key-usage values are single bits and combine with |, for example DIGITAL_SIGNATURE |
            /// KEY_ENCIPHERMENT gives 0x5. SetKeyUsage takes the combined int together with a
            /// separate criticality argument.
            /// </summary>
            public const int MP_KEY_USAGE_DIGITAL_SIGNATURE = 0x00000001;
            public const int MP_KEY_USAGE_NON_REPUDIATION = 0x00000002;
            public const int MP_KEY_USAGE_KEY_ENCIPHERMENT = 0x00000004;
            public const int MP_KEY_USAGE_DATA_ENCIPHERMENT = 0x00000008;
            public const int MP_KEY_USAGE_KEY_AGREEMENT = 0x00000010;
            public const int MP_KEY_USAGE_KEY_CERT_SIGN = 0x00000020;
            public const int MP_KEY_USAGE_CRL_SIGN = 0x00000040;
            public const int MP_KEY_USAGE_ENCIPHER_ONLY = 0x00000080;
            public const int MP_KEY_USAGE_DECIPHER_ONLY = 0x00000100;
            /// <summary>
            /// Parameter selectors restart at 1 in each group, so MP_CERT_EXTENSION_OID_PARAM and
            /// MP_REQ_EXTENSION_OID_PARAM are both 1; a selector means something only together with
            /// the call it is passed to.
            /// </summary>
            public const int MP_CMS_ENCODED_CONTENT_PARAM = 1;
            public const int MP_CMS_SIGNATURE_TIME_STAMP_DATA_PARAM = 2;
            public const int MP_CMS_SIGNATURE_TIME_STAMP_TOKEN_PARAM = 3;
            public const int MP_CMS_CTRL_ADD_SIGNATURE_TIME_STAMP_TOKEN = 1;
            public const int MP_CERT_EXTENSION_OID_PARAM = 1;
            public const int MP_CERT_EXTENSION_CRITICAL_PARAM = 2;
            public const int MP_CERT_KEY_USAGE_PARAM = 3;
            public const int MP_CERT_POLICY_OID_PARAM = 4;
            public const int MP_CERT_BASIC_CONSTRAINTS_CA_PARAM = 5;
            public const int MP_CERT_EXT_KEY_USAGE_OID_PARAM = 6;
            public const int MP_CERT_SUBJECT_NAME_PARAM = 7;
            public const int MP_CERT_ISSUER_NAME_PARAM = 8;
            public const int MP_CERT_SUBJECT_SIGN_TOOL_PARAM = 9;
            public const int MP_CERT_ISSUER_SIGN_TOOL_PARAM = 10;
            public const int MP_CERT_ISSUER_CA_TOOL_PARAM = 11;
            public const int MP_CERT_ISSUER_SIGN_TOOL_CERT_PARAM = 12;
            public const int MP_CERT_ISSUER_CA_TOOL_CERT_PARAM = 13;
            public const int MP_CERT_ENCODED_CONTENT_PARAM = 14;
            /// <summary>
            /// Request selectors match the certificate selectors up to 7, then diverge: request 8
            /// is the subject sign tool, while certificate 8 is the issuer name.
            /// </summary>
            public const int MP_REQ_EXTENSION_OID_PARAM = 1;
            public const int MP_REQ_EXTENSION_CRITICAL_PARAM = 2;
            public const int MP_REQ_KEY_USAGE_PARAM = 3;
            public const int MP_REQ_POLICY_OID_PARAM = 4;
            public const int MP_REQ_BASIC_CONSTRAINTS_CA_PARAM = 5;
            public const int MP_REQ_EXT_KEY_USAGE_OID_PARAM = 6;
            public const int MP_REQ_SUBJECT_NAME_PARAM = 7;
            public const int MP_REQ_SUBJECT_SIGN_TOOL_PARAM = 8;
            public const int MP_REQ_PUBLIC_KEY_ALGORITHM_PARAM = 9;
            public const int MP_REQ_PKCS10_ENCODED_CONTENT_PARAM = 10;
            /// <summary>
            /// Request flags are single bits for SetCertificateRequestFlags, which takes a uint;
            /// for example DER | UTF8_NAME gives 0x5.
            /// </summary>
            public const int CERT_REQ_ENCODE_TYPE_DER = 0x00000001;
            public const int CERT_REQ_DONT_PRINT_TEXT = 0x00000002;
            public const int CERT_REQ_UTF8_NAME = 0x00000004;
            public const int CERT_REQ_USER_RDN_ORDER = 0x00000008;
            public const int CERT_REQ_CMC_FORMAT = 0x00000010;
            public const int CERT_REQ_CMC_ADD_CERTIFICATE = 0x00000020;
            public const int CERT_REQ_USE_HARDWARE_DIGEST = 0x00000040;
            public const int CERT_REQ_ANSI_NAME = 0x00000080;
            /// <summary>
            /// USE_MESPRO_KEY_AGREE_FORMAT is 0, so it is what remains when none of the other bits
            /// is set, and it can't be detected with a bitwise &amp; test.
            /// </summary>
            public const int USE_MESPRO_KEY_AGREE_FORMAT = 0x00000000;
            public const int USE_CAPI_KEY_AGREE_FORMAT = 0x00000001;
            public const int USE_CAPI_KEY_TRANS_FORMAT = 0x00000002;
            public const int USE_HARDWARE_DIGEST = 0x00000004;
            /// <summary>
            /// Operation codes run from 1 to 14 in sequence and are not bit flags; OR-ing them
            /// gives wrong results, for example BUFFER_ENCRYPTION | BUFFER_DECRYPTION is 3, which
            /// equals MPO_FILE_ENCRYPTION.
            /// </summary>
            public const int MPO_BUFFER_ENCRYPTION = 0x00000001;
            public const int MPO_BUFFER_DECRYPTION = 0x00000002;
            public const int MPO_FILE_ENCRYPTION = 0x00000003;
            public const int MPO_FILE_DECRYPTION = 0x00000004;
            public const int MPO_BUFFER_SIGNING = 0x00000005;
            public const int MPO_BUFFER_SIGNATURE_CHECKING = 0x00000006;
            public const int MPO_FILE_SIGNING = 0x00000007;
            public const int MPO_FILE_SIGNATURE_CHECKING = 0x00000008;
            public const int MPO_BUFFER_SIGNING_ENCRYPTION = 0x00000009;
            public const int MPO_BUFFER_DECRYPTION_CHECKING = 0x0000000A;
            public const int MPO_FILE_SIGNING_ENCRYPTION = 0x0000000B;
            public const int MPO_FILE_DECRYPTION_CHECKING = 0x0000000C;
            public const int MPO_PSE_COPING = 0x0000000D;
            public const int MPO_PSE_ERASING = 0x0000000E;
            /// <summary>
            /// Object types 1 to 3 are likewise plain selectors.
            /// </summary>
            public const int MP_OBJ_CERT_REQUEST = 1;
            public const int MP_OBJ_CERTIFICATE = 2;
            public const int MP_OBJ_CRL = 3;
            public const int MP_CON_OBJ_PRINT_TEXT = 1;
            public const int MP_PKEY_FORMAT_EAY = 1;
            public const int MP_PKEY_FORMAT_PKCS8 = 2;
            /// <summary>
            /// Drive-request codes are sequential 1 to 8 and must be used one at a time, not
            /// combined.
            /// </summary>
            public const int REQ_KEY_DRIVE_REQUEST = 1;
            public const int SGN_KEY_DRIVE_REQUEST = 2;
            public const int REQ_PSE_DRIVE_REQUEST = 3;
            public const int SGN_PSE_DRIVE_REQUEST = 4;
            public const int REQ_FILE_DRIVE_REQUEST = 5;
            public const int SGN_CERT_DRIVE_REQUEST = 6;
            public const int REQ_PSE_KEY_DRIVE_REQUEST = 7;
            public const int SGN_PSE_KEY_DRIVE_REQUEST = 8;
            public const int PRINT_CERTIFICATE_INFO = 1;
            public const int PRINT_CERTIFICATE_REQ_INFO = 2;
            /// <summary>
            /// STRICT_CERT_VERIFICATION is 0, meaning no ignore bits are set. The values after it
            /// are single bits up to 0x200 and combine with |, for example CERT_HAS_EXPIRED_IGNORE
            /// | CRL_HAS_EXPIRED_IGNORE gives 0x202.
            /// </summary>
            public const int STRICT_CERT_VERIFICATION = 0;
            public const int CERT_NOT_YET_VALID_IGNORE = 0x00000001;
            public const int CERT_HAS_EXPIRED_IGNORE = 0x00000002;
            public const int CERT_REVOKED_IGNORE = 0x00000004;
            public const int ISSUER_CERT_NOT_FOUND_IGNORE = 0x00000008;
            public const int DEPTH_ZERO_ROOT_IGNORE = 0x00000010;
            public const int CRL_MUST_EXIST = 0x00000020;
            public const int FAIL_IF_CRL_NOT_YET_VALID = 0x00000040;
            public const int FAIL_IF_CRL_HAS_EXPIRED = 0x00000080;
            public const int CRL_NOT_YET_VALID_IGNORE = 0x00000100;
            public const int CRL_HAS_EXPIRED_IGNORE = 0x00000200;
            /// <summary>
            /// This constant is declared uint because 0x80000000 is larger than int.MaxValue. In
            /// C#, int | uint produces a long, so cast the int flags above to uint before combining
            /// them with this one.
            /// </summary>
            public const uint CERT_KEY_USAGE_IGNORE = 0x80000000;
            /// <summary>
            /// Distinguished-name attribute OIDs are dotted strings. They suit
            /// SetDistinguishedNameAttribute, which takes an OID and a value and covers attributes
            /// that have no dedicated setter.
            /// </summary>
            public const string COUNTRY_NAME_OID = "2.5.4.6";
            public const string STATE_OR_PROVINCE_NAME_OID = "2.5.4.8";
            public const string LOCALITY_NAME_OID = "2.5.4.7";
            public const string ORGANIZATION_NAME_OID = "2.5.4.10";
            public const string ORGANIZATIONAL_UNIT_NAME_OID = "2.5.4.11";
            public const string TITLE_OID = "2.5.4.12";
            public const string COMMON_NAME_OID = "2.5.4.3";
            public const string EMAIL_ADDRESS_OID = "1.2.840.113549.1.9.1";
            public const string PHONE_NUMBER_OID = "2.5.4.20";
            public const string SERIAL_NUMBER_OID = "2.5.4.5";
            public const string PSEUDONYM_OID = "2.5.4.65";
            public const string POSTAL_ADDRESS_OID = "2.5.4.16";
            public const string UNSTRUCTURED_NAME_OID = "1.2.840.113549.1.9.2";
            public const string SURNAME_OID = "2.5.4.4";
            public const string GIVENNAME_OID = "2.5.4.42";
            public const string STREET_ADDRESS_OID = "2.5.4.9";
            public const string INN_OID = "1.2.643.3.131.1.1";
            public const string INN_UL_OID = "1.2.643.100.4";
            public const string RNS_FSS_OID = "1.2.643.3.141.1.1";
            public const string KP_FSS_OID = "1.2.643.3.141.1.2";
            public const string OGRN_OID = "1.2.643.100.1";
            public const string SNILS_OID = "1.2.643.100.3";
            public const string OGRNIP_OID = "1.2.643.100.5";
            /// <summary>
            /// Lookup modes, input/output formats, name encodings and PKCS7 types below are
            /// selectors, each group starting at 0.
            /// </summary>
            public const int BY_FILE = 0;
            public const int BY_SUBJECT = 1;
            public const int BY_SERIAL = 2;
            public const int BY_COMPONENTS = 3;
            public const int BY_BUFFER = 4;
            public const int FORMAT_UNDEF = 0;
            public const int FORMAT_ASN1 = 1;
            public const int FORMAT_TEXT = 2;
            public const int FORMAT_PEM = 3;
            public const int FORMAT_NETSCAPE = 4;
            public const int FORMAT_GNIVC_FNS = 5;
            public const int FORMAT_BASE64 = 6;
            public const int X509_NAME_HEX = 0;
            public const int X509_NAME_ANSI = 1;
            public const int X509_NAME_KOI8 = 2;
            public const int X509_NAME_OEM = 3;
            public const int X509_NAME_UNICODE = 4;
            public const int X509_NAME_UTF8 = 5;
            public const int PKCS7_UNPROTECTED = 0;
            public const int PKCS7_SIGNED_TYPE = 1;
            public const int PKCS7_ENVELOPED_TYPE = 2;
            public const int PKCS7_PKCS10_TYPE = 4;
            /// <summary>
            /// Length limits for the attribute values declared above, for example COUNTRY_NAME_LN
            /// is 2. No setter in this class checks a value against them, so any enforcement
            /// happens in the caller or in the native code.
            /// </summary>
            public const int COUNTRY_NAME_LN = 2;
            public const int STATE_OR_PROVINCE_NAME_LN = 128;
            public const int LOCALITY_NAME_LN = 128;
            public const int ORGANIZATION_NAME_LN = 64;
            public const int ORGANIZATIONAL_UNIT_NAME_LN = 64;
            public const int TITLE_LN = 64;
            public const int COMMON_NAME_LN = 64;
            public const int EMAIL_ADDRESS_LN = 255;
            public const int SERIAL_NUMBER_LN = 64;
            public const int PSEUDONYM_LN = 128;
            public const int POSTAL_ADDRESS_LN = 180;
            public const int UNSTRUCTURED_NAME_LN = 255;
            public const int SURNAME_LN = 128;
            public const int GIVENNAME_LN = 128;
            public const int STREET_ADDRESS_LN = 128;
            public const int INN_LN = 12;
            public const int RNS_FSS_LN = 10;
            public const int KP_FSS_LN = 4;
            public const int OGRN_LN = 13;
            public const int SNILS_LN = 11;
            public const int OGRNIP_LN = 15;
        }
        

        /// <summary>
        /// Every DllImport in this class names this constant, so changing it retargets all entry
        /// points at once. The runtime resolves the DLL on the first call to any of them, and a
        /// missing DLL surfaces there as DllNotFoundException, not when the class loads.
        /// </summary>
        private const string MESPRODLL = "mespro.dll";

        /// <summary>
        /// LPStr marshals the managed string as a zero-terminated ANSI string; the native function
        /// returns nothing, so its wrapper has no error to check.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "ClearBuffer")]
        private static extern void _ClearBuffer([MarshalAs(UnmanagedType.LPStr)]string buffer);

        /// <summary>
        /// The second argument is reserved; the public wrapper always passes 0.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "PKCS7Init")]
        private static extern Int32 _PKCS7Init([MarshalAs(UnmanagedType.LPStr)]string pse_path, int reserved);

        [DllImport(MESPRODLL, EntryPoint = "PKCS7Final")]
        private static extern Int32 _PKCS7Final();

        /// <summary>
        /// Creates a PSE at pse_path protected by passwd; flags such as PSE_FAIL_IF_EXISTS are
        /// passed straight through.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "PSE_Generation")]
        private static extern Int32 _PSE_Generation([MarshalAs(UnmanagedType.LPStr)]string pse_path, int reserv,
            [MarshalAs(UnmanagedType.LPStr)]string passwd, uint flags);

        [DllImport(MESPRODLL, EntryPoint = "PSE_Copy")]
        private static extern Int32 _PSE_Copy([MarshalAs(UnmanagedType.LPStr)]string pse_path,
            [MarshalAs(UnmanagedType.LPStr)]string passwd,
            [MarshalAs(UnmanagedType.LPStr)]string new_pse_path, uint flags);

        /// <summary>
        /// All five paths and passwords are marshalled as ANSI strings, so characters outside the
        /// system code page reach the native side altered.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "NewKeysGenerationEx")]
        private static extern Int32 _NewKeysGenerationEx(
            [MarshalAs(UnmanagedType.LPStr)]string pse_path,
            [MarshalAs(UnmanagedType.LPStr)]string pse_pass,
            [MarshalAs(UnmanagedType.LPStr)]string keyfile,
            [MarshalAs(UnmanagedType.LPStr)]string key_pass,
            [MarshalAs(UnmanagedType.LPStr)]string reqfile);

        [DllImport(MESPRODLL, EntryPoint = "MP_CopyFile")]
        private static extern Int32 _MP_CopyFile([MarshalAs(UnmanagedType.LPStr)]string in_file,
            [MarshalAs(UnmanagedType.LPStr)]string out_file, int fail_if_exists);

        /// <summary>
        /// Each Set* import below forwards a single ANSI string and returns a status code that the
        /// public wrapper checks.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "SetNewKeysAlgorithm")]
        private static extern Int32 _SetNewKeysAlgorithm([MarshalAs(UnmanagedType.LPStr)]string alg);

        [DllImport(MESPRODLL, EntryPoint = "SetCountry")]
        private static extern Int32 _SetCountry([MarshalAs(UnmanagedType.LPStr)]string Country);

        [DllImport(MESPRODLL, EntryPoint = "SetStateOrProvince")]
        private static extern Int32 _SetStateOrProvince([MarshalAs(UnmanagedType.LPStr)]string StateOrProvince);

        [DllImport(MESPRODLL, EntryPoint = "SetLocality")]
        private static extern Int32 _SetLocality([MarshalAs(UnmanagedType.LPStr)]string Locality);

        [DllImport(MESPRODLL, EntryPoint = "SetOrganization")]
        private static extern Int32 _SetOrganization([MarshalAs(UnmanagedType.LPStr)]string Organization);

        [DllImport(MESPRODLL, EntryPoint = "SetOrganizationalUnit")]
        private static extern Int32 _SetOrganizationalUnit([MarshalAs(UnmanagedType.LPStr)]string OrganizationalUnit);

        [DllImport(MESPRODLL, EntryPoint = "SetTitle")]
        private static extern Int32 _SetTitle([MarshalAs(UnmanagedType.LPStr)]string Title);

        [DllImport(MESPRODLL, EntryPoint = "SetCommonName")]
        private static extern Int32 _SetCommonName([MarshalAs(UnmanagedType.LPStr)]string CommonName);

        [DllImport(MESPRODLL, EntryPoint = "SetEmailAddress")]
        private static extern Int32 _SetEmailAddress([MarshalAs(UnmanagedType.LPStr)]string EmailAddress);

        /// <summary>
        /// Takes an OID from Defines and its value, covering name attributes that have no dedicated
        /// Set* function.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "SetDistinguishedNameAttribute")]
        private static extern Int32 _SetDistinguishedNameAttribute([MarshalAs(UnmanagedType.LPStr)]string oid,
            [MarshalAs(UnmanagedType.LPStr)]string attr);

        /// <summary>
        /// These two reset functions return void, so their wrappers cannot report failure.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "ResetDistinguishedName")]
        private static extern void _ResetDistinguishedName();

        [DllImport(MESPRODLL, EntryPoint = "ResetExtensions")]
        private static extern void _ResetExtensions();

        /// <summary>
        /// Takes the CERT_REQ_* bits from Defines combined into one uint.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "SetCertificateRequestFlags")]
        private static extern Int32 _SetCertificateRequestFlags(uint flags);

        /// <summary>
        /// The int arguments are passed as the native side expects them; critical is an int here,
        /// not a bool.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "SetKeyUsage")]
        private static extern Int32 _SetKeyUsage(int value, int critical);

        [DllImport(MESPRODLL, EntryPoint = "AddExtendedKeyUsage")]
        private static extern Int32 _AddExtendedKeyUsage([MarshalAs(UnmanagedType.LPStr)]string oid, int critical);

        [DllImport(MESPRODLL, EntryPoint = "AddCertificatePolicy")]
        private static extern Int32 _AddCertificatePolicy([MarshalAs(UnmanagedType.LPStr)]string oid, int critical);

        [DllImport(MESPRODLL, EntryPoint = "SetBasicConstraints")]
        private static extern Int32 _SetBasicConstraints(int ca, int critical);

        [DllImport(MESPRODLL, EntryPoint = "SetSubjectSignTool")]
        private static extern Int32 _SetSubjectSignTool();

        /// <summary>
        /// Takes the output request file plus a PSE directory and key file for the requesting key
        /// and for the signing key, in that order.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "MakePSECertificateRequest")]
        private static extern Int32 _MakePSECertificateRequest(
            [MarshalAs(UnmanagedType.LPStr)]string ReqFile,
            [MarshalAs(UnmanagedType.LPStr)]string ReqKeyPSEDir,
            [MarshalAs(UnmanagedType.LPStr)]string ReqKeyFile,
            [MarshalAs(UnmanagedType.LPStr)]string SgnKeyPSEDir,
            [MarshalAs(UnmanagedType.LPStr)]string SgnKeyFile);

        /// <summary>
        /// Callback signature used by the native side for password prompts, with the Cdecl
        /// convention. The password buffer and its size arrive as an IntPtr and an int, and the
        /// callback writes into unmanaged memory.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int KeysPasswordCallbackFun(
            IntPtr password,
            int maxLength,
            int newPassOrAccess,
            IntPtr reserved
        );

        /// <summary>
        /// Has the same signature as KeysPasswordCallbackFun but is a separate delegate type, so an
        /// instance of one cannot be passed where the other is expected, though a method group
        /// converts to either.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int KeysNewPasswordCallbackFun(
            IntPtr password,
            int maxLength,
            int newPassOrAccess,
            IntPtr reserved
        );

        /// <summary>
        /// The marshaller keeps the delegate alive only for the duration of this call. If the
        /// native side stores the pointer, the caller must hold a reference to the delegate for as
        /// long as callbacks may arrive, or the garbage collector may reclaim it.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "SetKeysPasswordCallbackFun")]
        private static extern void _SetKeysPasswordCallbackFun(KeysPasswordCallbackFun function);

        [DllImport(MESPRODLL, EntryPoint = "SetKeysNewPasswordCallbackFun")]
        private static extern void _SetKeysNewPasswordCallbackFun(KeysNewPasswordCallbackFun function);

        /// <summary>
        /// Returns the code of the most recent native failure. The wrappers read it only after a
        /// function that returns a pointer has returned null.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "GetMessageProLastError")]
        private static extern int _GetMessageProLastError();

        /// <summary>
        /// Takes and returns raw pointers, so the wrapper allocates the path itself and must
        /// release the returned string with FreeBuffer.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "GetCertificateFingerprint")]
        private static extern IntPtr _GetCertificateFingerprint(IntPtr certfile);

        [DllImport(MESPRODLL, EntryPoint = "GetRequestFingerprint")]
        private static extern IntPtr _GetRequestFingerprint(IntPtr reqfile);

        /// <summary>
        /// Releases buffers that the native side allocated, such as fingerprint strings and signed
        /// output; it is never used for memory from Marshal.AllocHGlobal.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "FreeBuffer")]
        private static extern void _FreeBuffer(IntPtr ptr);

        /// <summary>
        /// Maps native status codes to Russian messages for checkThrow. Codes 2 to 24 and 103 to
        /// 216 appear, with gaps, and any missing code gets a generic message. The dictionary is
        /// public, static and mutable, so a change made anywhere affects every instance.
        /// </summary>
        public static Dictionary<int, string> errors = new Dictionary<int, string>() {
            { 2, "Невозможно получить сертификат Удостоверяющего центра (УЦ)" },
            { 3, "Невозможно получить список отозванных сертификатов" },
            { 4, "Невозможно расшифровать подпись сертификата" },
            { 5, "Невозможно расшифровать подпись списка отозванных сертификатов" },
            { 6, "Невозможно декодировать сертификат УЦ" },
            { 7, "Плохая подпись в сертификате" },
            { 8, "Плохая подпись в списке отозванных сертификатов" },
            { 9, "Срок действия сертификата еще не настал" },
            { 10, "Срок действия сертификата уже истек" },
            { 11, "Срок действия списка отозванных сертификатов еще не настал" },
            { 12, "Срок действия списка отозванных сертификатов уже истек" },
            { 13, "Ошибка в формате поля сертификата \"Годен с\"" },
            { 14, "Ошибка в формате поля сертификата \"Годен до\"" },
            { 15, "Ошибка в формате поля списка отозванных сертификатов \"Годен с\"" },
            { 16, "Ошибка в формате поля списка отозванных сертификатов \"Годен до\"" },
            { 17, "Ошибка при выделении памяти" },
            { 18, "Самоподписанный сертификат" },
            { 19, "Самоподписанный сертификат в цепочке сертификатов" },
            { 20, "Требуемый сертификат УЦ не загружен в оперативную память" },
            { 21, "Невозможно проверить первый сертификат" },
            { 22, "Цепочка сертификатов слишком большая" },
            { 23, "Сертификат отменен" },
            { 24, "Последний сертификат в цепочке не является доверенным" },
            { 103, "Ошибка при выделении памяти" },
            { 104, "Ошибка при чтении сертификата автора подписи" },
            { 105, "Ошибка при чтении сертификата получателя зашифрованных данных" },
            { 106, "Файл секретного ключа не задан" },
            { 107, "Ошибка при чтении секретного ключа" },
            { 108, "Ошибка при задании алгоритма хэш-функции" },
            { 109, "Ошибка при задании алгоритма шифрования" },
            { 112, "Ошибка при чтении входных данных" },
            { 114, "Ошибка при записи выходных данных" },
            { 115, "Ошибка при задании информации автора подписи" },
            { 116, "Ошибка при установлении заданного алгоритма шифрования" },
            { 117, "Ошибка при задании информации получателя зашифрованных данных" },
            { 118, "Ошибка при инициализации процедуры подписи или шифрования" },
            { 119, "Ошибка при завершении процедуры подписи или шифрования" },
            { 122, "Ошибка при ASN.1-кодировании" },
            { 123, "Ошибка при ASN.1-декодировании" },
            { 124, "Неизвестный тип сообщения в формате CMS" },
            { 125, "Ошибка при расшифровании данных" },
            { 127, "Подписи не обнаружены" },
            { 128, "Обнаружены неподтвержденные подписи" },
            { 129, "Сертификат автора подписи не найден" },
            { 132, "Обязательные подписи не обнаружены" },
            { 134, "Сертификат получателя зашифрованных данных не найден" },
            { 135, "Ошибка при чтении вектора инициализации генератора сл. чисел" },
            { 136, "Файл вектора инициализации генератора сл. чисел не задан" },
            { 138, "Попытка расшифровать незашифрованные данные" },
            { 143, "Ошибка при записи ключа" },
            { 144, "Ошибка при генерации ключей" },
            { 145, "Ошибка в формате составного имени" },
            { 147, "Ошибка при подписи запроса" },
            { 148, "Файл запроса не задан" },
            { 149, "Ошибка при записи в файл запроса" },
            { 150, "Ошибка при задании номера версии запроса" },
            { 153, "Ошибка при чтении списка отозванных сертификатов" },
            { 154, "Ошибка при задании списка отозванных сертификатов" },
            { 155, "Плохой сертификат получателя" },
            { 158, "Ошибка при инициализации процедуры проверки подписи" },
            { 159, "В параметре задан нулевой указатель" },
            { 160, "Размер заданного буфера меньше требуемого" },
            { 161, "Библиотека не инициализирована" },
            { 162, "Данные не подписаны" },
            { 163, "Подпись не подтверждена" },
            { 164, "Ошибка при чтении сертификата УЦ" },
            { 165, "Ошибка при записи вектора инициализации генератора случайных чисел" },
            { 166, "Ошибка при чтении сертификата" },
            { 167, "Неверно задан алгоритм генерируемых ключей" },
            { 168, "Ошибка при считывании секретного ключа СКЗИ" },
            { 169, "Ошибка при инициализации СКЗИ" },
            { 170, "Ошибка при копировании секретного ключа СКЗИ" },
            { 171, "Файл ключа для формирования запроса не задан" },
            { 172, "Ошибка при чтении файла ключа для формирования запроса" },
            { 173, "Ошибка при чтении файла ключа для подписи запроса" },
            { 174, "Файл ключа для подписи запроса не задан" },
            { 175, "Ошибка при чтении ключевого носителя СКЗИ с ключом для формирования запроса" },
            { 176, "Ошибка при чтении ключевого носителя СКЗИ с ключом для подписи запроса" },
            { 177, "Ошибка при создании резервной копии ключевого носителя СКЗИ" },
            { 178, "Ошибка при инициализации криптобиблиотеки" },
            { 179, "Ошибка при создании ключевого носителя СКЗИ" },
            { 180, "В заданном каталоге уже существуют ключевые объекты СКЗИ" },
            { 181, "Заданный двухключевой алгоритм не поддерживается данной функцией" },
            { 182, "Ошибка при создании запроса на сертификат" },
            { 183, "Ошибка при добавлении сертификата Удостоверяющего центра" },
            { 184, "Процесс был прерван" },
            { 185, "Ошибка при декодировании запроса на сертификат" },
            { 186, "Ошибка при декодировании сертификата" },
            { 187, "Ошибка при декодировании списка отозванных сертификатов" },
            { 188, "Ошибка при кодировании запроса на сертификат" },
            { 189, "Ошибка при кодировании сертификата" },
            { 190, "Ошибка при кодировании списка отозванных сертификатов" },
            { 191, "Ошибка при декодировании секретного ключа" },
            { 192, "Ошибка при кодировании секретного ключа" },
            { 193, "Ошибка при удалении файла" },
            { 194, "Ошибка при копировании файла" },
            { 195, "Файл с заданным именем уже существует" },
            { 196, "Файл с сертификатом УЦ не найден" },
            { 197, "Ошибка при чтении запроса на сертификат" },
            { 198, "Ошибка при формировании свертки запроса на сертификат" },
            { 199, "Ошибка при формировании свертки секретного ключа" },
            { 200, "Ошибка при формировании свертки сертификата" },
            { 201, "Ошибка при выводе параметров сертификата" },
            { 202, "Данная функция больше не поддерживается" },
            { 203, "Данный тип расширения сертификата не поддерживается" },
            { 204, "Ошибка при разборе расширений сертификата" },
            { 205, "Заданное расширение в сертификате не найдено" },
            { 206, "Указанный индекс превышает размер списка параметров" },
            { 207, "Заданный параметр не найден" },
            { 208, "Ошибка при открытии ключевого контейнера CSP" },
            { 209, "Ошибка при экспорте ключа из контейнера CSP" },
            { 210, "Ошибка при импорте ключа в контейнер CSP" },
            { 211, "Назначение ключа, заданное в расширении сертификата Key Usage, исключает возможность зашифрования сообщений" },
            { 212, "Внутренняя ошибка" },
            { 213, "Заданное расширение в запросе на сертификат не найдено" },
            { 214, "Сертификат отправителя зашифрованных данных не найден" },
            { 215, "Требуемый секретный ключ не загружен" },
            { 216, "Ошибка при записи объектов ключевого носителя СКЗИ" }
        };

        /// <summary>
        /// Throws for any nonzero status and returns quietly for 0. CallerMemberName fills caller
        /// with the name of the calling method, so a failure inside PKCS7Init reports that name
        /// without the call site passing it.
        /// </summary>
        private void checkThrow(int value, [System.Runtime.CompilerServices.CallerMemberName] string caller = "") {
            if(value != 0) {
                string message;
                // A code missing from the table, such as 1 or 110, gets "Неизвестная ошибка"
                // instead of throwing KeyNotFoundException.
                if (!errors.TryGetValue(value, out message)) {
                    message = "Неизвестная ошибка";
                }
                // For example, status 161 raised in PKCS7Init produces "Ошибка 161 (Библиотека не
                // инициализирована) в функции PKCS7Init". A plain Exception is thrown, so callers
                // cannot catch these errors by a specific type.
                throw new Exception(string.Format("Ошибка {0} ({1}) в функции {2}", value, message, caller));
            }
        }

        /// <summary>
        /// Forwards the string without checking anything, because the native function returns void.
        /// </summary>
        public void ClearBuffer(string buffer) {
            _ClearBuffer(buffer);
        }

        /// <summary>
        /// Always passes 0 for the reserved argument. PKCS7Final is the paired call; the error
        /// table includes code 161 for a library that has not been initialised.
        /// </summary>
        public void PKCS7Init(string pse_path) {
            checkThrow(_PKCS7Init(pse_path, 0));
        }

        public void PKCS7Final() {
            checkThrow(_PKCS7Final());
        }

        /// <summary>
        /// Passes reserv and flags through unchanged; any nonzero result, such as 180 when key
        /// objects already exist in the directory, becomes an exception.
        /// </summary>
        public void PSE_Generation(string pse_path, int reserv, string passwd, uint flags) {
            checkThrow(_PSE_Generation(pse_path, reserv, passwd, flags));
        }

        public void PSE_Copy(string pse_path, string passwd, string new_pse_path, uint flags) {
            checkThrow(_PSE_Copy(pse_path, passwd, new_pse_path, flags));
        }

        /// <summary>
        /// Takes every argument as a plain string, unlike AddPSEPrivateKeyEx and
        /// ChangePrivateKeyPasswordEx, which take their passwords as MaskedBuffer objects.
        /// </summary>
        public void NewKeysGenerationEx(string pse_path, string pse_pass, string keyfile, string key_pass, string reqfile) {
            checkThrow(_NewKeysGenerationEx(pse_path, pse_pass, keyfile, key_pass, reqfile));
        }

        public void MP_CopyFile(string in_file, string out_file, int fail_if_exists) {
            checkThrow(_MP_CopyFile(in_file, out_file, fail_if_exists));
        }

        /// <summary>
        /// Accepts one of the key algorithm names from Defines; code 167 in the error table covers
        /// an invalid algorithm.
        /// </summary>
        public void SetNewKeysAlgorithm(string alg) {
            checkThrow(_SetNewKeysAlgorithm(alg));
        }

        /// <summary>
        /// Each name setter below forwards one value and throws on a nonzero status. None of them
        /// checks length against the *_LN limits.
        /// </summary>
        public void SetCountry(string Country) {
            checkThrow(_SetCountry(Country));
        }

        public void SetStateOrProvince(string StateOrProvince) {
            checkThrow(_SetStateOrProvince(StateOrProvince));
        }

        public void SetLocality(string Locality) {
            checkThrow(_SetLocality(Locality));
        }

        public void SetOrganization(string Organization) {
            checkThrow(_SetOrganization(Organization));
        }

        public void SetOrganizationalUnit(string OrganizationalUnit) {
            checkThrow(_SetOrganizationalUnit(OrganizationalUnit));
        }

        public void SetTitle(string Title) {
            checkThrow(_SetTitle(Title));
        }

        public void SetCommonName(string CommonName) {
            checkThrow(_SetCommonName(CommonName));
        }

        public void SetEmailAddress(string EmailAddress) {
            checkThrow(_SetEmailAddress(EmailAddress));
        }

        /// <summary>
        /// Covers attributes without their own setter, for example passing SURNAME_OID with the
        /// surname value.
        /// </summary>
        public void SetDistinguishedNameAttribute(string oid, string attr) {
            checkThrow(_SetDistinguishedNameAttribute(oid, attr));
        }

        /// <summary>
        /// This wrapper and ResetExtensions cannot fail from the managed side, since their native
        /// functions return nothing.
        /// </summary>
        public void ResetDistinguishedName() {
            _ResetDistinguishedName();
        }

        public void ResetExtensions() {
            _ResetExtensions();
        }

        /// <summary>
        /// Flags are the CERT_REQ_* bits from Defines combined into one uint.
        /// </summary>
        public void SetCertificateRequestFlags(uint flags) {
            checkThrow(_SetCertificateRequestFlags(flags));
        }

        /// <summary>
        /// value is normally a combination of MP_KEY_USAGE_* bits, and critical is passed as an
        /// int.
        /// </summary>
        public void SetKeyUsage(int value, int critical) {
            checkThrow(_SetKeyUsage(value, critical));
        }

        public void AddExtendedKeyUsage(string oid, int critical) {
            checkThrow(_AddExtendedKeyUsage(oid, critical));
        }

        public void AddCertificatePolicy(string oid, int critical) {
            checkThrow(_AddCertificatePolicy(oid, critical));
        }

        public void SetBasicConstraints(int ca, int critical) {
            checkThrow(_SetBasicConstraints(ca, critical));
        }

        /// <summary>
        /// Takes no arguments, so whatever it sets comes from state the native library already
        /// holds.
        /// </summary>
        public void SetSubjectSignTool() {
            checkThrow(_SetSubjectSignTool());
        }

        /// <summary>
        /// Takes separate PSE directories and key files for the requesting key and for the signing
        /// key; a failure here raises codes such as 171 to 176 or 182.
        /// </summary>
        public void MakePSECertificateRequest(string ReqFile, string ReqKeyPSEDir, string ReqKeyFile, string SgnKeyPSEDir, string SgnKeyFile) {
            checkThrow(_MakePSECertificateRequest(ReqFile, ReqKeyPSEDir, ReqKeyFile, SgnKeyPSEDir, SgnKeyFile));
        }

        /// <summary>
        /// This wrapper keeps no reference to the delegate, so the caller must keep it reachable
        /// while the native side may call it.
        /// </summary>
        public void SetKeysPasswordCallbackFun(KeysPasswordCallbackFun function) {
            _SetKeysPasswordCallbackFun(function);
        }

        public void SetKeysNewPasswordCallbackFun(KeysNewPasswordCallbackFun function) {
            _SetKeysNewPasswordCallbackFun(function);
        }

        /// <summary>
        /// Returns the raw code without mapping or throwing; a result of 0 lets checkThrow return
        /// quietly.
        /// </summary>
        public int GetMessageProLastError() {
            int res = _GetMessageProLastError();
            return res;
        }

        /// <summary>
        /// Returns the fingerprint string the native side computes for the certificate file, or
        /// throws when that call fails.
        /// </summary>
        public string GetCertificateFingerprint(string certfile) {

            IntPtr pCertFile;
            // The path is copied into an unmanaged ANSI buffer because the import takes an IntPtr,
            // not a string.
            pCertFile = Marshal.StringToHGlobalAnsi(certfile);

            IntPtr pFingerPrint;
            pFingerPrint = _GetCertificateFingerprint(pCertFile);

            // The path buffer is released straight after the call and before the result is
            // checked, so neither branch below needs to free it.
            Marshal.FreeHGlobal(pCertFile);
            // A null pointer signals failure. The last error is read right away, before any other
            // native call can replace it.
            if (pFingerPrint == IntPtr.Zero) {
                checkThrow(GetMessageProLastError());

            } else {
                // The string is copied into managed memory before FreeBuffer releases the native
                // buffer; reversing these two steps would read freed memory.
                string res = Marshal.PtrToStringAnsi(pFingerPrint);
                _FreeBuffer(pFingerPrint);
                return res;
            }
            // Reached only when the native call returned null while the last error code was 0,
            // since checkThrow does not throw for 0; the caller then receives null.
            return null;
        }

        /// <summary>
        /// Follows the same steps as GetCertificateFingerprint for a request file: copy the path,
        /// call, free the path, then either read the last error or copy and release the result.
        /// </summary>
        public string GetRequestFingerprint(string reqfile) {

            IntPtr pReqFile;
            pReqFile = Marshal.StringToHGlobalAnsi(reqfile);


            IntPtr pFingerPrint;
            pFingerPrint = _GetRequestFingerprint(pReqFile);
            Marshal.FreeHGlobal(pReqFile);
            if (pFingerPrint == IntPtr.Zero) {
                checkThrow(GetMessageProLastError());
            } else {
                String res = Marshal.PtrToStringAnsi(pFingerPrint);
                _FreeBuffer(pFingerPrint);
                return res;
            }
            return null;
        }

        /// <summary>
        /// Native layout of a name: eight string pointers in this fixed order. Structs use
        /// sequential layout by default, so reordering or adding fields would misread the data the
        /// native side writes, including both copies embedded in CERTIFICATE_INFO.
        /// </summary>
        public struct DISTINGUISHED_NAME {
            public IntPtr Country;
            public IntPtr StateOrProvince;
            public IntPtr Locality;
            public IntPtr Organization;
            public IntPtr OrganizationalUnit;
            public IntPtr Title;
            public IntPtr CommonName;
            public IntPtr EmailAddress;
        }

        /// <summary>
        /// Managed copy of a name with the same eight fields as strings; a field is null when the
        /// native pointer was null.
        /// </summary>
        public class DistinguishedName {
            public string Country;
            public string StateOrProvince;
            public string Locality;
            public string Organization;
            public string OrganizationalUnit;
            public string Title;
            public string CommonName;
            public string EmailAddress;
        }

        public struct CERTIFICATE_REQ_INFO {
            public string Version;
            public IntPtr Subject;
            public string PublicKey;
            public string Signature;
            public string Text;
        }

        /// <summary>
        /// Filled in by GetCertificateInfoBufferEx. Every pointer, including those inside the two
        /// embedded names, refers to native memory that stays valid only until FreeCertificateInfo
        /// is called.
        /// </summary>
        public struct CERTIFICATE_INFO {
            public IntPtr Version;
            public IntPtr SerialNumber;
            public IntPtr NotBefore;
            public IntPtr NotAfter;
            public DISTINGUISHED_NAME Issuer;
            public DISTINGUISHED_NAME Subject;
            public IntPtr PublicKey;
            public IntPtr X509v3Extensions;
            public IntPtr Signature;
            public IntPtr Text;
        }

        /// <summary>
        /// Managed result of GetCertificateInfoBufferEx; it holds copies of the strings, so it
        /// stays valid after the native structure has been freed.
        /// </summary>
        public class CertificateInfo {
            public string Version;
            public string SerialNumber;
            public string NotBefore;
            public string NotAfter;
            public DistinguishedName Issuer;
            public DistinguishedName Subject;
            public string PublicKey;
            public string X509v3Extensions;
            public string Signature;
            public string Text;
        }

        /// <summary>
        /// Takes the structure by reference so the native side can reach the pointers it allocated
        /// inside it.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "FreeCertificateInfo")]
        private static extern void _FreeCertificateInfo(ref CERTIFICATE_INFO info);

        /// <summary>
        /// The out parameter lets the native side fill a CERTIFICATE_INFO that the caller then
        /// copies and frees.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "GetCertificateInfoBufferEx")]
        private static extern Int32 _GetCertificateInfoBufferEx(
            IntPtr buf, int ln, out CERTIFICATE_INFO info
       );

        /// <summary>
        /// Parses an encoded certificate held in memory and returns its fields as managed strings.
        /// It copies the bytes into unmanaged memory, calls the native parser, frees the input,
        /// copies every returned string, and finally hands the structure back to
        /// FreeCertificateInfo.
        /// </summary>
        public CertificateInfo GetCertificateInfoBufferEx(byte[] cert) {

            // One extra byte leaves room for a terminating zero; for example, a 3-byte certificate
            // gets a 4-byte buffer while ln is still passed as 3.
            var ptr = Marshal.AllocHGlobal(cert.Length + 1);
            int i;
            for(i = 0; i < cert.Length; i++) {
                Marshal.WriteByte(ptr, i, cert[i]);
            }
            // The terminator is written after the data and is not counted in the length passed to
            // the native call.
            Marshal.WriteByte(ptr, cert.Length, 0);


            CERTIFICATE_INFO info;
            try {
                // If the status is nonzero, checkThrow throws before info is read, so the copying
                // below runs only after a successful parse.
                checkThrow(_GetCertificateInfoBufferEx(ptr, cert.Length, out info));
            }
            finally {
                // The input buffer is released whether or not parsing succeeds; the returned info
                // does not depend on it, since it is read only after this point.
                Marshal.FreeHGlobal(ptr);
            }
            // Marshal.PtrToStringAnsi returns null for a zero pointer, so any field the
            // certificate lacks ends up null rather than causing an error.
            CertificateInfo res = new CertificateInfo();
            res.Version = Marshal.PtrToStringAnsi(info.Version);
            res.SerialNumber = Marshal.PtrToStringAnsi(info.SerialNumber);
            res.NotBefore = Marshal.PtrToStringAnsi(info.NotBefore);
            res.NotAfter = Marshal.PtrToStringAnsi(info.NotAfter);
            res.PublicKey = Marshal.PtrToStringAnsi(info.PublicKey);
            res.X509v3Extensions = Marshal.PtrToStringAnsi(info.X509v3Extensions);
            res.Signature = Marshal.PtrToStringAnsi(info.Signature);
            res.Text = Marshal.PtrToStringAnsi(info.Text);

            // The issuer and subject names are copied field by field because the embedded structs
            // hold only pointers.
            DISTINGUISHED_NAME tempin = info.Issuer;
            res.Issuer = new DistinguishedName();
            res.Issuer.CommonName = Marshal.PtrToStringAnsi(tempin.CommonName);
            res.Issuer.Country = Marshal.PtrToStringAnsi(tempin.Country);
            res.Issuer.EmailAddress = Marshal.PtrToStringAnsi(tempin.EmailAddress);
            res.Issuer.Locality = Marshal.PtrToStringAnsi(tempin.Locality);
            res.Issuer.Organization = Marshal.PtrToStringAnsi(tempin.Organization);
            res.Issuer.OrganizationalUnit = Marshal.PtrToStringAnsi(tempin.OrganizationalUnit);
            res.Issuer.StateOrProvince = Marshal.PtrToStringAnsi(tempin.StateOrProvince);
            res.Issuer.Title = Marshal.PtrToStringAnsi(tempin.Title);


            DISTINGUISHED_NAME tempout = info.Subject;
            res.Subject = new DistinguishedName();
            res.Subject.CommonName = Marshal.PtrToStringAnsi(tempout.CommonName);
            res.Subject.Country = Marshal.PtrToStringAnsi(tempout.Country);
            res.Subject.EmailAddress = Marshal.PtrToStringAnsi(tempout.EmailAddress);
            res.Subject.Locality = Marshal.PtrToStringAnsi(tempout.Locality);
            res.Subject.Organization = Marshal.PtrToStringAnsi(tempout.Organization);
            res.Subject.OrganizationalUnit = Marshal.PtrToStringAnsi(tempout.OrganizationalUnit);
            res.Subject.StateOrProvince = Marshal.PtrToStringAnsi(tempout.StateOrProvince);
            res.Subject.Title = Marshal.PtrToStringAnsi(tempout.Title);

            // Called only after every string has been copied; moving it earlier would leave the
            // copies reading freed memory. It is not inside a finally block, so an exception
            // during copying skips it.
            _FreeCertificateInfo(ref info);

            return res;
        }

        /// <summary>
        /// With CharSet.Ansi, the three string arguments are marshalled as ANSI without explicit
        /// MarshalAs attributes.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "CertAndPSEPrivateKeyMatch", CharSet = CharSet.Ansi)]
        private static extern Int32 _CertAndPSEPrivateKeyMatch(string certfile, string psedir, string keyfile);

        /// <summary>
        /// Maps the native result to a bool: 0 becomes false and any other value true. checkThrow
        /// is not used here, so a native failure that returns 0 looks the same as a mismatch.
        /// </summary>
        public Boolean CertAndPSEPrivateKeyMatch(string certFile, string pseDir, string keyFile) {
            return _CertAndPSEPrivateKeyMatch(certFile, pseDir, keyFile) == 0 ? false : true;
        }

        /// <summary>
        /// Takes the checked file as a path and its signature as a raw pointer plus length.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "VerifyDevelopersSign", CharSet = CharSet.Ansi)]
        private static extern Int32 _VerifyDevelopersSign(string File, IntPtr Sign, Int32 SignLen);

        /// <summary>
        /// Checks a signature file against a DLL file through the native verifier, returning false
        /// before any native call when either file is missing.
        /// </summary>
        public Boolean VerifyDevelopersSign(string dllFileName, string dllSignatureFileName) {
            // The existence check avoids a FileNotFoundException from ReadAllBytes; a file deleted
            // between this check and the read would still throw.
            if (!File.Exists(dllFileName) || !File.Exists(dllSignatureFileName)) {
                return false;
            }

            // The whole signature file is read into memory and copied byte by byte into an
            // unmanaged buffer of exactly its length, with no terminator, since the length is
            // passed explicitly.
            byte[] data = File.ReadAllBytes(dllSignatureFileName);
            IntPtr buf = Marshal.AllocHGlobal(data.Length);
            int i;
            for(i = 0; i < data.Length; i++) {
                Marshal.WriteByte(buf, i, data[i]);
            }
            // Any nonzero native result counts as a valid signature, and 0 as invalid; the status
            // is not passed to checkThrow.
            Boolean res = _VerifyDevelopersSign(dllFileName, buf, data.Length) == 0 ? false : true;
            Marshal.FreeHGlobal(buf);
            return res;
        }

        /// <summary>
        /// The code-page setters select how the native side interprets and produces text.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "SetInputCodePage")]
        private static extern Int32 _SetInputCodePage(int codepage);

        [DllImport(MESPRODLL, EntryPoint = "SetOutputCodePage")]
        private static extern Int32 _SetOutputCodePage(int codepage);

        /// <summary>
        /// Returns the native status directly instead of calling checkThrow, so callers must check
        /// the value themselves; the output setter does the same.
        /// </summary>
        public int SetInputCodePage(int codepage) {
            return _SetInputCodePage(codepage);
        }

        public int SetOutputCodePage(int codepage) {
            return _SetOutputCodePage(codepage);
        }

        /// <summary>
        /// Paths and passwords are raw pointers here so that password bytes can be placed in
        /// unmanaged buffers the wrapper controls and then hand to MaskedBuffer.Destroy.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "AddPSEPrivateKeyEx")]
        private static extern Int32 _AddPSEPrivateKeyEx (
            IntPtr pse_path, IntPtr pse_pass, 
            IntPtr key_path, IntPtr key_pass
        );

        /// <summary>
        /// Loads a private key from a PSE into the native library. Either password may be null, in
        /// which case a zero pointer is passed for it.
        /// </summary>
        public void AddPSEPrivateKeyEx(string strPSEPath, GARDELIX.Passwords.MaskedBuffer mbPSEPassword, string strKeyPath, GARDELIX.Passwords.MaskedBuffer mbKeyPassword) {
            IntPtr pPSEPath = Marshal.StringToHGlobalAnsi(strPSEPath);
            IntPtr pKeyPath = Marshal.StringToHGlobalAnsi(strKeyPath);

            IntPtr pPSEPass = IntPtr.Zero;
            int nPSEPasswordLength = 0;
            // A null password leaves the pointer at IntPtr.Zero and the length at 0, and those
            // same values are later passed to Destroy.
            if (mbPSEPassword != null) {
                nPSEPasswordLength = mbPSEPassword.Length();
                // Allocates length plus one byte and writes a zero after the copied bytes, so a
                // password of 8 bytes occupies 9 bytes and the native side sees a zero-terminated
                // string.
                pPSEPass = Marshal.AllocHGlobal(nPSEPasswordLength + 1);
                mbPSEPassword.CopyTo(pPSEPass, nPSEPasswordLength);
                Marshal.WriteByte(pPSEPass, nPSEPasswordLength, 0);
            }
          
            IntPtr pKeyPass = IntPtr.Zero;
            int nKeyPasswordLength = 0;
            if (mbKeyPassword != null) {
                nKeyPasswordLength = mbKeyPassword.Length();
                pKeyPass = Marshal.AllocHGlobal(nKeyPasswordLength + 1);
                mbKeyPassword.CopyTo(pKeyPass, nKeyPasswordLength);
                Marshal.WriteByte(pKeyPass, nKeyPasswordLength, 0);
            }

            // The unmanaged buffers above are allocated before the try block, so the finally below
            // covers only failures from the native call and from checkThrow.
            try {
                checkThrow(_AddPSEPrivateKeyEx(pPSEPath, pPSEPass, pKeyPath, pKeyPass));
            } catch (Exception err) {
                // The error is logged through Shared.Log before being rethrown to the caller;
                // ChangePrivateKeyPasswordEx does no such logging.
                Shared.Log(err);
                throw err;
            } finally {
                // Password buffers go to MaskedBuffer.Destroy with the lengths recorded at
                // allocation, and the path copies are freed with FreeHGlobal, on success and on
                // failure alike.
                GARDELIX.Passwords.MaskedBuffer.Destroy(pKeyPass, nKeyPasswordLength);
                GARDELIX.Passwords.MaskedBuffer.Destroy(pPSEPass, nPSEPasswordLength);
                Marshal.FreeHGlobal(pKeyPath);
                Marshal.FreeHGlobal(pPSEPath);
            }
        }

        /// <summary>
        /// Returns a sign context owned by the caller, who must release it with FreeSignCTX.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "GetSignCTX")]
        private static extern IntPtr _GetSignCTX();

        /// <summary>
        /// Releases a context obtained from GetSignCTX; the handle must not be used after this
        /// call.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "FreeSignCTX")]
        private static extern void _FreeSignCTX(IntPtr ctx);

        /// <summary>
        /// type selects how param1 and param2 are interpreted; AddSignerByFile passes 0 with a file
        /// path and a zero second parameter.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "AddSigner", CharSet = CharSet.Ansi)]
        private static extern Int32 _AddSigner(IntPtr ctx, int type, IntPtr param1, IntPtr param2);

        /// <summary>
        /// The CA and CRL loaders take a buffer and its length, with no terminator required.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "AddCAFromBuffer", CharSet = CharSet.Ansi)]
        private static extern Int32 _AddCAFromBuffer(IntPtr buf, int len);

        [DllImport(MESPRODLL, EntryPoint = "AddCRLFromBuffer", CharSet = CharSet.Ansi)]
        private static extern Int32 _AddCRLFromBuffer(IntPtr buf, int len);

        /// <summary>
        /// Unlike the buffer loaders, this one takes a path string marshalled as ANSI.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "AddCAs", CharSet = CharSet.Ansi)]
        private static extern Int32 _AddCAs(string strCAPath);

        /// <summary>
        /// These two setters take no context handle, so they are not tied to any particular sign
        /// context.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "InsertCertificateToSign")]
        private static extern Int32 _InsertCertificateToSign(int insert);

        [DllImport(MESPRODLL, EntryPoint = "InsertSigningTimeToSign")]
        private static extern Int32 _InsertSigningTimeToSign(int insert);

        /// <summary>
        /// Writes the address and length of a natively allocated result through the two out
        /// parameters; detach is passed as an int.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "SignBufferEx")]
        private static extern Int32 _SignBufferEx(IntPtr ctx,
            IntPtr in_buf, int in_len, out IntPtr out_buf, out int out_len,
            int detach);

        /// <summary>
        /// Returns a new sign context for AddSignerByFile and SignBufferEx, and the caller later
        /// frees it with FreeSignCTX.
        /// </summary>
        public IntPtr GetSignCTX() {
            IntPtr res = _GetSignCTX();

            // A null context triggers a last-error check. If that code is 0, no exception is
            // thrown and IntPtr.Zero is returned to the caller.
            if(res == IntPtr.Zero) {
                checkThrow(GetMessageProLastError());
            }
            return res;
        }

        /// <summary>
        /// Forwards the handle without checking it; passing IntPtr.Zero or a handle that was
        /// already freed goes straight to native code.
        /// </summary>
        public void FreeSignCTX(IntPtr ctx) {
            _FreeSignCTX(ctx);
        }

        /// <summary>
        /// Adds a signer to the given context from a certificate file path, which is copied into an
        /// unmanaged ANSI string for the call.
        /// </summary>
        public void AddSignerByFile(IntPtr ctx, string strCertificateFileName) {
            IntPtr pCertificateFileName = Marshal.StringToHGlobalAnsi(strCertificateFileName );
            try {
                // The literal 0 selects the type, and param2 is IntPtr.Zero; the path buffer is
                // freed in the finally block even when checkThrow throws.
                checkThrow(_AddSigner(ctx, 0, pCertificateFileName, IntPtr.Zero));
            }
            finally {
                Marshal.FreeHGlobal(pCertificateFileName);
            }
        }

        /// <summary>
        /// Loads a CA certificate from bytes. Marshal.Copy moves the whole array in one call, and
        /// no terminator is added because the length is passed.
        /// </summary>
        public void AddCAFromBuffer(byte[] data) {
            IntPtr buf = Marshal.AllocHGlobal(data.Length);
            // The unmanaged copy exists only for this call and is freed afterwards in the finally
            // block.
            Marshal.Copy(data, 0, buf, data.Length);
            try {
                checkThrow(_AddCAFromBuffer(buf, data.Length));
            }
            finally {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Same steps as AddCAFromBuffer, applied to a certificate revocation list.
        /// </summary>
        public void AddCRLFromBuffer(byte[] data) {
            IntPtr buf = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, buf, data.Length);
            try {
                checkThrow(_AddCRLFromBuffer(buf, data.Length));
            }
            finally {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Loads CA certificates from a path; any failure, such as code 164 or 196, is raised as an
        /// exception.
        /// </summary>
        public void AddCAs(string strCAPath) {
            checkThrow(_AddCAs(strCAPath));
        }

        /// <summary>
        /// Converts the bool to 1 or 0 for the native call; InsertSigningTimeToSign does the same.
        /// </summary>
        public void InsertCertificateToSign(bool insert) {
            checkThrow(_InsertCertificateToSign( insert ? 1 : 0));
        }

        public void InsertSigningTimeToSign(bool insert) {
            checkThrow(_InsertSigningTimeToSign(insert ? 1 : 0));
        }

        /// <summary>
        /// Signs data with a prepared context and returns the native output as a new byte array.
        /// detach is converted to 1 or 0.
        /// </summary>
        public byte[] SignBufferEx(IntPtr ctx, byte[] data, bool detach) {
            byte[] res = null;
            IntPtr buf = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, buf, data.Length);
            // Both out values start at zero, but they are read only after checkThrow has confirmed
            // a zero status.
            IntPtr signedbuf = IntPtr.Zero;
            Int32 len = 0;
            try {
                // On a nonzero status, checkThrow throws and the finally block still frees the
                // input copy; no output buffer is read in that case.
                checkThrow(_SignBufferEx(ctx, buf, data.Length, out signedbuf, out len, detach != false ? 1 : 0));
                // The result is sized from the length the native side reported; for example, a
                // reported length of 1500 yields a 1500-byte array copied from signedbuf.
                res = new byte[len];
                Marshal.Copy(signedbuf, res, 0, len);
                // The native output is released with FreeBuffer only after its bytes have been
                // copied into the managed array.
                _FreeBuffer(signedbuf);
            }
            finally {
                Marshal.FreeHGlobal(buf);
            }

            return res;
        }

        /// <summary>
        /// Every argument is a raw pointer, following the same scheme as AddPSEPrivateKeyEx.
        /// </summary>
        [DllImport(MESPRODLL, EntryPoint = "ChangePrivateKeyPasswordEx")]
        private static extern Int32 _ChangePrivateKeyPasswordEx(
            IntPtr pse_path,
            IntPtr pse_pass,
            IntPtr key_path,
            IntPtr old_pass,
            IntPtr new_pass
        );

        /// <summary>
        /// Changes a private key's password from mbOldPassword to mbNewPassword within the given
        /// PSE. Any of the three passwords may be null and is then passed as a zero pointer with
        /// length 0.
        /// </summary>
        public void ChangePrivateKeyPasswordEx(string strPSEPath, GARDELIX.Passwords.MaskedBuffer mbPSEPassword, string strKeyPath, GARDELIX.Passwords.MaskedBuffer mbOldPassword, GARDELIX.Passwords.MaskedBuffer mbNewPassword) {
            IntPtr pPSEPath = Marshal.StringToHGlobalAnsi(strPSEPath);
            IntPtr pKeyPath = Marshal.StringToHGlobalAnsi(strKeyPath);

            IntPtr pPSEPass = IntPtr.Zero;
            int nPSEPasswordLength = 0;
            // Each password is copied into its own buffer of length plus one, ending in a zero
            // byte, just as in AddPSEPrivateKeyEx.
            if (mbPSEPassword != null) {
                nPSEPasswordLength = mbPSEPassword.Length();
                pPSEPass = Marshal.AllocHGlobal(nPSEPasswordLength + 1);
                mbPSEPassword.CopyTo(pPSEPass, nPSEPasswordLength);
                Marshal.WriteByte(pPSEPass, nPSEPasswordLength, 0);
            }
           
            IntPtr pOldPass = IntPtr.Zero;
            int nOldPasswordLength = 0;
            if (mbOldPassword != null) {
                nOldPasswordLength = mbOldPassword.Length();
                pOldPass = Marshal.AllocHGlobal(nOldPasswordLength + 1);
                mbOldPassword.CopyTo(pOldPass, nOldPasswordLength);
                Marshal.WriteByte(pOldPass, nOldPasswordLength, 0);
            }
           
            IntPtr pNewPass = IntPtr.Zero;
            int nNewPasswordLength = 0;
            if (mbNewPassword != null) {
                nNewPasswordLength = mbNewPassword.Length();
                pNewPass = Marshal.AllocHGlobal(nNewPasswordLength + 1);
                mbNewPassword.CopyTo(pNewPass, nNewPasswordLength);
                Marshal.WriteByte(pNewPass, nNewPasswordLength, 0);
            }
            // Only the native call and checkThrow sit inside try; a failure is rethrown without
            // logging.
            try {
                checkThrow(_ChangePrivateKeyPasswordEx(
                    pPSEPath, pPSEPass,
                    pKeyPath, pOldPass, pNewPass)
                );
            }
            finally {
                // All three password buffers go to MaskedBuffer.Destroy with their recorded
                // lengths, and both path copies are freed with FreeHGlobal, whether or not the
                // call succeeded.
                GARDELIX.Passwords.MaskedBuffer.Destroy(pNewPass, nNewPasswordLength);
                GARDELIX.Passwords.MaskedBuffer.Destroy(pOldPass, nOldPasswordLength);
                GARDELIX.Passwords.MaskedBuffer.Destroy(pPSEPass, nPSEPasswordLength);
                Marshal.FreeHGlobal(pKeyPath);
                Marshal.FreeHGlobal(pPSEPath);
            }
        }
    }
}
