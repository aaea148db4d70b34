/*
 * Provides static helpers for time-based one-time codes, bcrypt hashing and password-keyed AES
 * encryption of text. GenerateTokenSecret makes a Base32 secret that GetTOTP and IsTokenMatch
 * decode back to bytes to compute or check codes, so only its unhashed form suits them. Encrypt
 * and Decrypt derive the same key from a password, so text encrypted with one password decodes
 * only with that same password. No state is kept between calls.
 */
using BCrypt.Net;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using OtpNet;

namespace GalriTro
{
    public static class AppOTP
    {
        public static string GenerateTokenSecret(bool hashed = false)
        {
            // 20 random bytes are 160 bits, which encode to 32 Base32 characters at 5 bits each.
            string strTokenSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            // When hashed, only a bcrypt hash of the secret is returned; IsMatch can check it, but
            // the secret cannot be recovered from it.
            if (hashed == true)
            {
                string salt = BCrypt.Net.BCrypt.GenerateSalt();
                strTokenSecret = BCrypt.Net.BCrypt.HashPassword(strTokenSecret, salt);
            }
            return strTokenSecret;
        }

        public static bool IsTokenMatch(string tokenSecret, string userToken, bool hashed = false)
        {
            long timeStepMatched = 0;
            var otp = new Totp(Base32Encoding.ToBytes(tokenSecret));
            // Accepts codes from two steps before to two after the current one; with OtpNet's
            // default 30-second step that spans about 150 seconds.
            var window = new VerificationWindow(previous: 2, future: 2);
            return otp.VerifyTotp(userToken, out timeStepMatched, window);
        }

        public static string GetTOTP(string tokenSecret)
        {
            var totp = new Totp(Base32Encoding.ToBytes(tokenSecret));
            // Computes the code for the current time using the library defaults of a 30-second
            // step and 6 digits.
            return totp.ComputeTotp();
        }

        public static string SaltedHash(string strPlainText)
        {
            string salt = BCrypt.Net.BCrypt.GenerateSalt();
            // GenerateSalt's salt and cost are embedded in the returned hash, which is why IsMatch
            // needs no separate salt argument.
            return BCrypt.Net.BCrypt.HashPassword(strPlainText, salt);
        }

        public static bool IsMatch(string strPlainText, string strSaltedText)
        {
            return BCrypt.Net.BCrypt.Verify(strPlainText, strSaltedText);
        }

        public static string Encrypt(string strPassword, string strTokenSecret)
        {
            string encryptedText = "";
            byte[] passwordBytes = Encoding.UTF8.GetBytes(strPassword);
            using (var hash = SHA256.Create())
            {
                byte[] hashBytes = hash.ComputeHash(passwordBytes);
                byte[] key = new byte[32];
                // SHA-256 always yields 32 bytes, so this fills the whole 256-bit AES key.
                Array.Copy(hashBytes, key, 32);
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    // Decrypt sets the same all-zero IV; key and IV must match on both sides for
                    // decryption to succeed.
                    aes.IV = new byte[16];
                    byte[] textBytes = Encoding.UTF8.GetBytes(strTokenSecret);

                    using (var ms = new MemoryStream())
                    {
                        using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        {
                            cs.Write(textBytes, 0, textBytes.Length);
                        }
                        // The CryptoStream is disposed first so the final padded block is flushed
                        // into ms; reading earlier would lose it.
                        encryptedText = Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            return encryptedText;
        }

        public static string Decrypt(string strPassword, string strEncryptedTokenBase64)
        {
            string decryptedText = "";
            byte[] passwordBytes = Encoding.UTF8.GetBytes(strPassword);
            using (var hash = SHA256.Create())
            {
                byte[] hashBytes = hash.ComputeHash(passwordBytes);
                byte[] key = new byte[32];
                Array.Copy(hashBytes, key, 32);
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = new byte[16];
                    // Invalid Base64 throws FormatException here; a wrong password usually fails
                    // with CryptographicException on the padding while reading.
                    using (var ms = new MemoryStream(Convert.FromBase64String(strEncryptedTokenBase64)))
                    {
                        using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                        using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        {
                            using (var sr = new StreamReader(cs))
                            {
                                // StreamReader decodes as UTF-8 by default, matching the encoding
                                // Encrypt used.
                                decryptedText = sr.ReadToEnd();
                            }
                        }
                    }
                }
            }
            return decryptedText;
        }

    }

}
