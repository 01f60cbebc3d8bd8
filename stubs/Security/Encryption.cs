// Stand-in for the Security library, whose own format is not known here.
// A .detr file is: a 16-byte IV, then the zip encrypted with AES-256-CBC and PKCS7 padding,
// under the key SHA-256(Passphrase).
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Security
{
    public class Encryption
    {
        private const string Passphrase = "BelvoRia-detr";

        /// <summary>
        /// Returns the decrypted contents of the file; a wrong key or a damaged file throws.
        /// </summary>
        public static byte[] Decrypt(FileInfo fInfo)
        {
            byte[] data = File.ReadAllBytes(fInfo.FullName);
            if (data.Length < 32)
            {
                throw new CryptographicException("Arquivo criptografado incompleto: " + fInfo.Name);
            }

            using (SHA256 sha = SHA256.Create())
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(Passphrase));
                byte[] iv = new byte[16];
                System.Array.Copy(data, iv, 16);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                }
            }
        }
    }
}
