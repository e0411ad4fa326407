/*
 * Thin managed wrappers over native exports of the library named by CPRODLL, each taking a
 * container name: key generation, certificate request creation, password check and change,
 * certificate storage, signing, container deletion and a version probe. Calls that return data
 * receive a native buffer pointer and length, copy the buffer into a managed array and pass the
 * pointer back to free_buffer. Strings reach the native side through default DllImport marshaling,
 * which is ANSI.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using GARDELIX.Passwords;

namespace GARDELIX.CryptoProviders.CryptoPro
{
    public class CryptoProLib
    {
        private const string CPRODLL = "cpro4.dll";

        [DllImport(CPRODLL, EntryPoint = "nmh_generate_key_pair")]
        private static extern void _generateKeyPair(string containerName, byte[] password, string keyParamSet, string signAlg);

        public void GenerateKeyPair(string containerName, byte[] password, string keyParamSet, string signAlg)
        {
            _generateKeyPair(containerName, password, keyParamSet, signAlg);
        }

        [DllImport(CPRODLL, EntryPoint = "make_certificate_request")]
        private static extern void _makeCertificateRequest(string containerName, string csrData, out IntPtr out_buf, out int out_len);

        [DllImport(CPRODLL, EntryPoint = "free_buffer")]
        private static extern void FreeBuffer(IntPtr ptr);

        /// <summary>
        /// The native side allocates the request buffer. It is copied into managed memory before
        /// free_buffer releases it, so the returned array outlives the native allocation.
        /// </summary>
        public byte[] MakeCertificateRequest(string containerName, string csrData)
        {
            IntPtr out_buf = IntPtr.Zero;
            int out_len = 0;
            _makeCertificateRequest(containerName, csrData, out out_buf, out out_len);
            byte[] buffer = new byte[out_len];
            Marshal.Copy(out_buf, buffer, 0, out_len);
            FreeBuffer(out_buf);
            return buffer;
        }

        [DllImport(CPRODLL, EntryPoint = "nmh_check_password")]
        private static extern int _checkPassword(string containerName, byte[] password);

        /// <summary>
        /// Sends the password as ASCII bytes, so any non-ASCII character becomes '?'. Any nonzero
        /// native result yields true.
        /// </summary>
        public bool CheckPassword(string containerName, MaskedBuffer mbKeyPassword)
        {
            string password = mbKeyPassword.CopyText();
            var pass = Encoding.ASCII.GetBytes(password);
            var check = _checkPassword(containerName, pass);
            return check != 0;
        }

        [DllImport(CPRODLL, EntryPoint = "check_crypto_pro_version")]
        private static extern void _checkCryptoProVersion();

        /// <summary>
        /// The native check returns nothing, so only an exception from the call, such as a missing
        /// DLL or entry point, yields false. Every exception type is caught.
        /// </summary>
        public bool CheckVersion()
        {
            var result = true;
            try
            {
                _checkCryptoProVersion();
            }
            catch
            {
                result = false;
            }
            return result;
        }

        [DllImport(CPRODLL, EntryPoint = "nmh_store_certificate")]
        private static extern void _storeCertificate(string containerName, byte[] cert, int certLength);

        public void StoreCertificate(string containerName, byte[] cert)
        {
            // Passes the raw certificate bytes together with their length.
            _storeCertificate(containerName, cert, cert.Length);
        }

        [DllImport(CPRODLL, EntryPoint = "sign_data")]
        private static extern void _signData(string containerName, byte[] pass, byte[] cert, int certLen, byte[] data, int dataLen, out IntPtr sign, out int len);

        public byte[] SignData(string containerName, byte[] pass, byte[] cert, byte[] data)
        {
            IntPtr res = IntPtr.Zero;
            int len = 0;
            // The signature arrives as a native buffer of len bytes and is copied, then released
            // with FreeBuffer, exactly as in MakeCertificateRequest.
            _signData(containerName, pass, cert, cert.Length, data, data.Length, out res, out len);
            byte[] buffer = new byte[len];
            Marshal.Copy(res, buffer, 0, len);
            FreeBuffer(res);
            return buffer;
        }

        [DllImport(CPRODLL, EntryPoint = "nmh_change_password")]
        private static extern void _changePassword(string containerName, byte[] oldPasswd, byte[] newPasswd);

        public void ChangePassword(string containerName, byte[] oldPasswd, byte[] newPasswd)
        {
            _changePassword(containerName, oldPasswd, newPasswd);
        }

        [DllImport(CPRODLL, EntryPoint = "delete_container")]
        private static extern void _deleteContainer(string containerName);

        public void DeleteContainer(string containerName)
        {
            _deleteContainer(containerName);
        }
    }
}
