using System.Security.Cryptography.X509Certificates;

namespace ZenvoZa
{
    /// <summary>
    /// Central helper for applying the user PIN to a certificate's private key.  
    /// Call <c>PinHelper.ApplyPinIfNeeded(GLOBALS.CERT)</c> just before any operation
    /// that requires access to the smart-card private key (e.g. signer invocation).
    /// </summary>
    internal static class PinHelper
    {
        /// <summary>
        /// Re-applies <see cref="GLOBALS.PIN"/> to the supplied <paramref name="cert"/> if both are present.
        /// </summary>
        /// <param name="cert">Certificate whose RSA private key requires a PIN.</param>
        public static void ApplyPinIfNeeded(X509Certificate2 cert)
        {
            // A null certificate or one without a private key returns quietly, so callers can pass
            // GLOBALS.CERT unchecked.
            if (cert == null || !cert.HasPrivateKey) return;
            // A null or empty PIN leaves the key as it is.
            if (!string.IsNullOrEmpty(GLOBALS.PIN))
            {
                cert.SetPinForPrivateKey(GLOBALS.PIN);
            }
        }
    }
}
