/*
 * Decides the licence tier from a key file kept in the Config folder, and falls back to the free
 * tier when there is no file or the key fails. ValidateKey does all the checking: it decodes the
 * Base64, splits off the trailing signature, verifies it with the embedded RSA public key, then
 * parses the tier and, for annual keys, the expiry. SaveLicense writes whatever key it is given
 * without checking it, so callers validate first. Every failure returns a Free LicenseInfo whose
 * StatusMessage gives the reason.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FennoNix
{
    public class LicenseInfo
    {
        public bool IsValid { get; set; }
        public LicenseTier Tier { get; set; }
        // Set for ProAnnual only.
        public DateTime? ExpiresOn { get; set; }
        public string StatusMessage { get; set; }

        /// <summary>
        /// How many peers the desk may link with this PC.
        /// </summary>
        public int MaxPeers
        {
            // Only a valid licence lifts the limit; every invalid or free result allows exactly
            // one peer.
            get { return IsValid ? int.MaxValue : 1; }
        }
    }

    /// <summary>
    /// A key is Base64 of a payload ("ProLifetime", or "ProAnnual|yyyy-MM-dd") followed by its
    /// 256-byte RSA SHA-256 signature. Only the seller's public key is held here.
    /// </summary>
    public static class LicenseManager
    {
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>oPunC3VbPy0H6Y9xBk1KSeUPya5W+6IZczJoZ5JlNqwpmIYF1LN78XdO1Clm+7aS7Lwr7nrzLRgq8+TGevnlW68ubEy2EfJSpBIVMqP9uMrk/xG7qsHXjzulNX1eunWSiWALZiaQBjdispNGRYF5QI2GigjZdqHkg43dFAt2ByLcTxjImyjby3ztbbqnprlqUD7j3KEZyMNadydd3+cTRb4SNVxl2q376MRgRedfu2g8lW3fTBbkAdXQ8g2FcTc6J2YB+tZ1VVkjha3+lnWVesvGAmUNE39/BBYuGWvCA6752F+PwbgELVnS9TopaO5Tc0jJnB1HhNadwslm3lR9ww==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const int SignatureLength = 256;

        private static string KeyPath
        {
            get { return Path.Combine(Config.Folder, "license.key"); }
        }

        public static LicenseInfo GetCurrentLicense()
        {
            if (File.Exists(KeyPath))
            {
                // Whitespace and newlines around the stored key are dropped before checking.
                LicenseInfo saved = ValidateKey(File.ReadAllText(KeyPath).Trim());
                // A stored key that fails is ignored here, and its reason is replaced by the
                // free-tier message.
                if (saved.IsValid) return saved;
            }
            return new LicenseInfo { Tier = LicenseTier.Free, StatusMessage = "Free tier: links this PC with one other PC." };
        }

        public static LicenseInfo ValidateKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return Invalid("Please enter a license key.");

            byte[] data;
            try { data = Convert.FromBase64String(key); }
            catch (FormatException) { data = new byte[0]; }
            // The payload must hold at least one byte besides the signature. For example, 300
            // bytes give a 44-byte payload and a 256-byte signature, while 256 bytes or fewer are
            // refused.
            if (data.Length <= SignatureLength) return Invalid("This license key could not be read.");

            byte[] payload = new byte[data.Length - SignatureLength];
            byte[] signature = new byte[SignatureLength];
            Buffer.BlockCopy(data, 0, payload, 0, payload.Length);
            Buffer.BlockCopy(data, payload.Length, signature, 0, SignatureLength);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKeyXml);
                if (!rsa.VerifyData(payload, "SHA256", signature)) return Invalid("This license key's signature does not match.");
            }

            // The signature is genuine, so the payload is as the seller wrote it.
            string[] parts = Encoding.UTF8.GetString(payload).Split('|');
            LicenseTier tier = (LicenseTier)Enum.Parse(typeof(LicenseTier), parts[0]);
            // A tier other than ProAnnual carries no date and is active at once.
            if (tier != LicenseTier.ProAnnual) return new LicenseInfo { IsValid = true, Tier = tier, StatusMessage = "PRO Lifetime license active." };

            DateTime expires = DateTime.ParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The parsed date has no time of day and is compared with today's date. A key
            // therefore stays valid through its expiry day and fails from the next day.
            if (expires < DateTime.Today) return Invalid("This PRO Annual license expired on " + parts[1] + ". Please renew it.");
            return new LicenseInfo { IsValid = true, Tier = tier, ExpiresOn = expires, StatusMessage = "PRO Annual license active until " + parts[1] + "." };
        }

        public static void SaveLicense(string key)
        {
            Directory.CreateDirectory(Config.Folder);
            File.WriteAllText(KeyPath, key);
        }

        private static LicenseInfo Invalid(string message)
        {
            return new LicenseInfo { Tier = LicenseTier.Free, StatusMessage = message };
        }
    }
}
