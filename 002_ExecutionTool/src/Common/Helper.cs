/*
 * Provides a null-argument guard, Triple DES string encryption keyed from the machine's Windows
 * product ID, and LogWriter extension methods. Encrypt and Decrypt return an empty string for
 * blank input; otherwise they build a fresh provider with GetProvider and pass it to the TripleDes
 * methods, which dispose it. Cipher-text is Base64 of the encrypted UTF-16 bytes, and the key
 * depends on the product ID read at call time. The severity-specific log methods all route through
 * Log, which adds the event-log category only when the event id is positive.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Win32;

namespace ExecutionTool.Common
{
    public static class Helper
    {
        private const string DefaultLogCategory = "General";
        /// <summary>
        /// Log adds this second category only for positive event ids, next to General.
        /// </summary>
        private const string SystemEventLogCategory = "EventLog";

        /// <summary>
        /// Throws ArgumentException rather than ArgumentNullException, carrying paramName so the
        /// caller's argument is identified.
        /// </summary>
        public static void CheckForNull(object target, string paramName)
        {
            if (target == null)
            {
                throw new System.ArgumentException("Null is not allowed.", paramName);
            }
        }
        
        /// <summary>
        ///     Decrypts a cypher-text encrypted with Triple DES, using a key derived from 
        ///     the machine's Product ID.
        /// </summary>
        /// <param name = "cipher">The encrypted data in cipher-text to decrypt.</param>
        /// <returns>The decrypted data in clear-text.</returns>
        public static string Decrypt(string cipher)
        {
            // Null, empty and whitespace-only input return an empty string before the registry is
            // read, so no key is needed for them.
            if (string.IsNullOrWhiteSpace(cipher))
            {
                return string.Empty;
            }

            // A new provider is needed on every call because TripleDesDecryption disposes the one
            // it receives.
            var ceoProdID = GetProvider();
            var tripleDesResult = TripleDesDecryption(cipher, ceoProdID);
            return tripleDesResult;
        }

        /// <summary>
        ///     Encrypts a clear-text with Triple DES, using a key derived from 
        ///     the machine's Product ID.
        /// </summary>
        /// <param name = "clear">The clear-text to encrypt.</param>
        /// <returns>The encrypted cipher-text.</returns>
        public static string Encrypt(string clear)
        {
            // Whitespace-only clear-text is not encrypted and comes back as an empty string, so
            // such values do not round-trip.
            if (string.IsNullOrWhiteSpace(clear))
            {
                return string.Empty;
            }
            var tripleDesProvider = GetProvider();

            var tripleDesResult = TripleDesEncryption(clear, tripleDesProvider);
            return tripleDesResult;
        }

        public static void Log(this LogWriter logger, string message,
            TraceEventType severity, int eventId = 0)
        {
            if (logger.IsLoggingEnabled())
            {
                // A positive id writes to both General and EventLog; the default id 0 or a
                // negative id writes to General only. For example, LogError(msg, 5) reaches both
                // categories, LogError(msg) only General. Priority is always 0.
                if (eventId > 0)
                {
                    logger.Write(message, new[] { DefaultLogCategory, SystemEventLogCategory },
                        0, eventId, severity);
                }
                else
                {
                    logger.Write(message, DefaultLogCategory, 0, eventId, severity);
                }
            }
        }

        public static void LogError(this LogWriter logger, string message, int errorCode = 0)
        {
            // The error code doubles as the event id, so a positive code also reaches the EventLog
            // category.
            Helper.Log(logger, message, TraceEventType.Error, errorCode);
        }

        public static void LogInformation(this LogWriter logger, string message, int eventId = 0)
        {
            Helper.Log(logger, message, TraceEventType.Information, eventId);
        }

        public static void LogVerbose(this LogWriter logger, string message)
        {
            // No event id is passed, so verbose entries only reach the General category.
            Helper.Log(logger, message, TraceEventType.Verbose);
        }

        public static void LogWarning(this LogWriter logger, string message, int errorCode = 0)
        {
            Helper.Log(logger, message, TraceEventType.Warning, errorCode);
        }

        /// <summary>
        ///     Decrypt using 3DES
        /// </summary>
        public static string TripleDesDecryption(string dataToDecrypt, TripleDESCryptoServiceProvider provider)
        {
            // Non-Base64 input throws FormatException before any decryption starts.
            var cipherText = System.Convert.FromBase64String(dataToDecrypt);
            // The caller's provider is disposed on return and cannot be reused for another call.
            using (provider)
            {
                using (var ms = new MemoryStream())
                {
                    using (var decryptor = provider.CreateDecryptor())
                    {
                        using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write)) 
                        {
                            cs.Write(cipherText, 0, cipherText.Length);
                            // Decrypts the final block and removes its padding; with a different
                            // key this usually throws CryptographicException instead of returning
                            // text.
                            cs.FlushFinalBlock();
                            var deCryptedData = ms.ToArray();
                            // Decodes as UTF-16 to match the encoding TripleDesEncryption applies.
                            return Encoding.Unicode.GetString(deCryptedData);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Encrypt using 3DES
        /// </summary>
        public static string TripleDesEncryption(string dataToEncrypt, TripleDESCryptoServiceProvider provider)
        {
            // UTF-16 gives two bytes per character and padding fills the 8-byte block: "abc" is 6
            // bytes, padded to 8, Base64 12 characters; "abcd" is 8 bytes, gains a whole padding
            // block, 16 bytes, 24 characters.
            var clearText = Encoding.Unicode.GetBytes(dataToEncrypt);
            using (provider)
            {
                using (var ms = new MemoryStream())
                {
                    using (var encryptor = provider.CreateEncryptor())
                    {
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            cs.Write(clearText, 0, clearText.Length);
                            cs.FlushFinalBlock();
                            var encrytedData = ms.ToArray();
                            return System.Convert.ToBase64String(encrytedData);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Creates a Triple DES provider whose key is derived from the computer's Product ID.
        /// </summary>
        private static TripleDESCryptoServiceProvider GetProvider()
        {
            // Check wether it's 64 or 32 bit
            var systemIs64Bit = System.IntPtr.Size == 8;
            // Read the Product ID from registry
            var regKeyHkml = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                (systemIs64Bit ? RegistryView.Registry64 : RegistryView.Registry32));
            // A missing CurrentVersion key throws a plain Exception, so neither Encrypt nor
            // Decrypt can proceed.
            var regKeyModifyDate = regKeyHkml.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");

            if (regKeyModifyDate == null)
            {
                throw new System.Exception("Registry key not found.");
            }

            // The product ID's UTF-16 bytes are the password argument of PasswordDeriveBytes and
            // the fixed text's bytes are its salt, despite the variable names.
            var productId = regKeyModifyDate.GetValue("ProductId").ToString();
            var salt = System.Text.Encoding.Unicode.GetBytes(productId);
            var saltText = System.Text.Encoding.Unicode.GetBytes("Hey, this is not the secret!");
            var useThis = new PasswordDeriveBytes(salt, saltText);
            // InitVector length = 8, Key length = 24
            var initVectorBytes = new byte[] {0x0B, 0xA5, 0x71, 0x05, 0x64, 0xF5, 0x50, 0x02};
            // 192 bits yields a 24-byte three-key Triple DES key; the same 8 bytes serve here and
            // as the provider's IV.
            var deriveKey = useThis.CryptDeriveKey("TripleDES", "SHA1", 192, initVectorBytes);

            var tripleDesProvider = new TripleDESCryptoServiceProvider();
            tripleDesProvider.Key = deriveKey;
            tripleDesProvider.IV = initVectorBytes;
            return tripleDesProvider;
        }
    }
}
