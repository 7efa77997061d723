/*
 * Provides the ciphers of the client link. RSAUtil holds the server's key pair: its public modulus
 * and exponent can be handed out, and it decrypts the first RSA-encrypted frames. AESUtil wraps a
 * session key used afterwards in both directions.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace AuthCommon
{
    /// <summary>
    /// The server's RSA key pair, kept as RSA XML in a file.
    /// </summary>
    public class RSAUtil
    {
        private RSACryptoServiceProvider rsa;

        public RSAUtil(string keyFile)
        {
            rsa = new RSACryptoServiceProvider(2048);
            // The key lives only in this object and the file, not in a machine key store.
            rsa.PersistKeyInCsp = false;
            if (File.Exists(keyFile))
            {
                // A stored key replaces the one generated above.
                rsa.FromXmlString(File.ReadAllText(keyFile));
            }
            else
            {
                // The XML includes the private parameters, so the next start loads the same pair.
                File.WriteAllText(keyFile, rsa.ToXmlString(true));
            }
        }

        public string Modulus
        {
            get { return Convert.ToBase64String(rsa.ExportParameters(false).Modulus); }
        }

        public string Exponent
        {
            get { return Convert.ToBase64String(rsa.ExportParameters(false).Exponent); }
        }

        public byte[] decrypt(byte[] data)
        {
            // false selects PKCS#1 v1.5 padding, so clients must encrypt with that padding.
            return rsa.Decrypt(data, false);
        }
    }

    /// <summary>
    /// AES-CBC with PKCS7 padding; key and IV are given in base64.
    /// </summary>
    public class AESUtil
    {
        private Aes aes;

        public AESUtil(string key, string iv, int bits)
        {
            byte[] keyBytes = Convert.FromBase64String(key);
            // For bits 256, the key must decode to 32 bytes; a wrong length throws before any
            // cipher is made.
            if (keyBytes.Length * 8 != bits)
            {
                throw new ArgumentException("AES key is not " + bits + " bits");
            }
            aes = Aes.Create();
            aes.KeySize = bits;
            aes.Key = keyBytes;
            // The IV must decode to 16 bytes, the AES block size, or the setter throws.
            aes.IV = Convert.FromBase64String(iv);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
        }

        public byte[] encrypt(byte[] data)
        {
            // A new transform per call starts every message from the same IV.
            using (ICryptoTransform t = aes.CreateEncryptor())
            {
                return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public byte[] decrypt(byte[] data)
        {
            using (ICryptoTransform t = aes.CreateDecryptor())
            {
                return t.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
