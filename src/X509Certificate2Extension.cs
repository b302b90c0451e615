using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZenvoZa
{
    public static class X509Certificate2Extension
    {
        private const uint CRYPT_SILENT = 0x40;
        private const uint PP_KEYEXCHANGE_PIN = 32;
        private const uint PP_SIGNATURE_PIN = 33;
        private const uint CERT_KEY_PROV_HANDLE_PROP_ID = 1;

        /// <summary>
        /// On Windows the PIN goes to the smart-card CSP that holds the certificate's key, and the
        /// certificate is bound to that provider handle, so signing asks for no PIN. Elsewhere
        /// there is no CSP and nothing is done: the card has already checked the PIN. A refused
        /// PIN throws Win32Exception.
        /// </summary>
        public static void SetPinForPrivateKey(this X509Certificate2 Certificate, string Pin)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            RSACryptoServiceProvider Key = (RSACryptoServiceProvider)Certificate.PrivateKey;
            CspKeyContainerInfo Info = Key.CspKeyContainerInfo;
            IntPtr hProv = IntPtr.Zero;
            if (!CryptAcquireContext(ref hProv, Info.KeyContainerName, Info.ProviderName, (uint)Info.ProviderType, CRYPT_SILENT))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The PIN is a NUL-terminated ASCII string; the key's slot decides which PIN it is.
            byte[] PinBytes = Encoding.ASCII.GetBytes(Pin + "\0");
            uint Param = Info.KeyNumber == KeyNumber.Signature ? PP_SIGNATURE_PIN : PP_KEYEXCHANGE_PIN;
            if (!CryptSetProvParam(hProv, Param, PinBytes, 0))
            {
                int Error = Marshal.GetLastWin32Error();
                CryptReleaseContext(hProv, 0);
                throw new Win32Exception(Error);
            }

            // The certificate context takes over the handle and releases it when it is freed.
            if (!CertSetCertificateContextProperty(Certificate.Handle, CERT_KEY_PROV_HANDLE_PROP_ID, 0, hProv))
            {
                int Error = Marshal.GetLastWin32Error();
                CryptReleaseContext(hProv, 0);
                throw new Win32Exception(Error);
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, uint dwFlags, IntPtr pvData);
    }
}
