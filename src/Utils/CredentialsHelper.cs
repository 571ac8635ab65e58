using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ADPermissionsReporter.Utils
{
    /// <summary>
    /// Encrypts a user name and password with a key (a profile's CredentialsKey): AES-GCM under a
    /// key derived from it, so the data can't be read, or changed unseen, without the key.
    /// </summary>
    public static class CredentialsHelper
    {
        private const int SaltSize = 16;
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static string EncryptCredentials(string user, string password, string key)
        {
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new[] { user, password });
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] cipher = new byte[plain.Length];
            byte[] tag = new byte[TagSize];
            using (var aes = new AesGcm(DeriveKey(key, salt), TagSize))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }
            return Convert.ToBase64String([.. salt, .. nonce, .. tag, .. cipher]);
        }

        /// <summary>
        /// Throws CryptographicException when the key is wrong or the data was changed.
        /// </summary>
        public static (string user, string password) DecryptCredentials(string data, string key)
        {
            byte[] all = Convert.FromBase64String(data);
            byte[] salt = all[..SaltSize];
            byte[] nonce = all[SaltSize..(SaltSize + NonceSize)];
            byte[] tag = all[(SaltSize + NonceSize)..(SaltSize + NonceSize + TagSize)];
            byte[] cipher = all[(SaltSize + NonceSize + TagSize)..];
            byte[] plain = new byte[cipher.Length];
            using (var aes = new AesGcm(DeriveKey(key, salt), TagSize))
            {
                aes.Decrypt(nonce, cipher, tag, plain);
            }
            string[] pair = JsonSerializer.Deserialize<string[]>(plain)!;
            return (pair[0], pair[1]);
        }

        /// <summary>
        /// Throws when encrypting and decrypting with key does not give the same pair back.
        /// </summary>
        public static void ValidateDecryption(string user, string password, string key)
        {
            var (decryptedUser, decryptedPassword) = DecryptCredentials(EncryptCredentials(user, password, key), key);
            if (decryptedUser != user || decryptedPassword != password)
                throw new CryptographicException("Credentials did not survive encryption.");
        }

        private static byte[] DeriveKey(string key, byte[] salt)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(key), 32, salt);
        }
    }
}
