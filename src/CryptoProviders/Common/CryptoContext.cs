/*
 * Holds per-operation state for a crypto container: request data, CA certificates, CRLs, and the
 * current and new key passwords. The password setters keep private copies and dispose the copies
 * they replace, and Destroy disposes whatever copies remain.
 */
using GARDELIX.Passwords;
using System.Collections.Generic;

namespace GARDELIX.CryptoProviders.Common
{
    public class CryptoContext
    {
        MaskedBuffer mbPassword;

        public CsrData CertificateRequestData { get; set; }
        public List<byte[]> lstCACertificates { get; set; }
        public List<byte[]> lstCRLs { get; set; }

        public CryptoContainer Container { get; }

        public CryptoContext(CryptoContainer container)
        {
            this.Container = container;
        }

        MaskedBuffer mbNewPassword;

        /// <summary>
        /// The setter disposes the copy it held and stores value.Copy(), so the caller still owns
        /// its own buffer and must dispose it. The getter returns the held instance, not a copy.
        /// </summary>
        public MaskedBuffer Password
        {
            get
            {
                return mbPassword;
            }
            set
            {
                if (mbPassword != null)
                {
                    mbPassword.Dispose();
                }
                if (value != null)
                {
                    mbPassword = value.Copy();
                }
                else
                {
                    mbPassword = null;
                }
            }
        }

        /// <summary>
        /// Uses the same copy-and-dispose ownership as Password.
        /// </summary>
        public MaskedBuffer NewPassword
        {
            get
            {
                return mbNewPassword;
            }
            set
            {
                if (mbNewPassword != null)
                {
                    mbNewPassword.Dispose();
                }
                if (value != null)
                {
                    mbNewPassword = value.Copy();
                }
                else
                {
                    mbNewPassword = null;
                }
            }
        }

        /// <summary>
        /// Disposes the held password copies only; CA certificates, CRLs and request data are left
        /// untouched.
        /// </summary>
        public void Destroy()
        {
            if (mbPassword != null)
            {
                mbPassword.Dispose();
            }
            if (mbNewPassword != null)
            {
                mbNewPassword.Dispose();
            }
        }
    }
}
