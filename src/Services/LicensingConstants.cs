/*
 * Holds the fixed values that the licensing code shares: the product's id and display name, the
 * trial length in days, the purchase and website addresses, a PEM-encoded public key, a local app
 * data folder name, a registry key and value name, a UTC expiry moment and a 32-byte secret.
 */
using System;

namespace WindowsNotificationFixer.Services
{
    internal static class LicensingConstants
    {
        public const string ProductId = "WNF";

        public const string ProductDisplayName = "Windows Notification Fixer";

        public const int TrialDays = 10;

        public const string BuyUrlBase = "https://brivolia.com/buy.html";

        /// <summary>
        /// The program's website, the address the main window's link opens.
        /// </summary>
        public const string WebsiteUrl = "https://vendor-site.example";

        /// <summary>
        /// The PEM text keeps its BEGIN and END marker lines and CRLF breaks between base64 lines,
        /// so keep that layout if the key is replaced.
        /// </summary>
        public const string LicensePublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwB9Akf0e9OdwBV8Pdr4y\r\nJVdJZkh6noRgnTbC2XOK6QGL8sXA18E08Tw/Cpyh3nmWRZOKeQuMzkQOZMNMU6wr\r\neGz1R6ZG/Q69Ffr1CknU1WpOTMJsIOYJ2eumyi3c02Rf6+kVcKuvvOB35f63OG40\r\nreSmy6huMoew10Xq8KygxR3IV5icYFxcxHwBzBDta2kc5aHIRC78ahRswB6+mDUn\r\nRXptE98LoYLS5gueDxFXbMxud3Ia9DllRDmPZ6P8YrHXuWWCxOx7bT4XFuRXCG2p\r\na6P0QiWXIvCRbURIc62ahJp1POiIdeNcOxb6Y5SS+f40csXht1V+WaUR+ig4w5C8\r\nTQIDAQAB\r\n-----END PUBLIC KEY-----";

        public const string LocalAppDataFolder = "WindowsNotificationFixer";

        /// <summary>
        /// This string holds no hive, so the code that opens it decides which registry root it sits
        /// under.
        /// </summary>
        public const string RegistryKeyPath =
            @"Software\Classes\CLSID\{8C3F1D72-5A4E-4F1B-A2C8-6E9D3B7F1A4C}";

        public const string RegistryValueName = "Settings";

        /// <summary>
        /// Marked as UTC, so compare it with UTC times such as DateTime.UtcNow, not with local
        /// time.
        /// </summary>
        public static readonly DateTime GiveawayExpiryUtc = new(2027, 3, 4, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// This is static readonly rather than const because C# has no const arrays, so its
        /// elements can still be changed at runtime.
        /// </summary>
        public static readonly byte[] TrialHmacSecret = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        };
    }
}
