using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenbeRia.Utils
{
    /// <summary>
    /// Encryption of the local paths put in share and fetch links and of stored settings, file
    /// hashes, and the display names of backup types (singleton for the instance members).
    /// </summary>
    public class RalteroSecureManager
    {
        private static readonly RalteroSecureManager instance = new RalteroSecureManager();

        // Key and IV are fixed, so a path always gives the same token and tokens stay valid
        // across restarts; both ends of every token are this program.
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("FenbeRia.Utils.RalteroSecureManager"));
        private static readonly byte[] IV = MD5.Create().ComputeHash(Key);

        public static RalteroSecureManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Photos, videos, contacts, messages, apps.
        /// </summary>
        public string[] BackupTypeDescCn = { "照片", "视频", "联系人", "短信", "应用" };

        public string[] BackupTypeDescEn = { "Photos", "Videos", "Contacts", "Messages", "Apps" };

        /// <summary>
        /// AES of the UTF-8 text, as upper-case hex so that it can stand in a URL as is.
        /// </summary>
        public static string AESEncrypt(string text)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform enc = aes.CreateEncryptor(Key, IV))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return BitConverter.ToString(enc.TransformFinalBlock(data, 0, data.Length)).Replace("-", "");
            }
        }

        /// <summary>
        /// The inverse of AESEncrypt; throws FormatException or CryptographicException when the
        /// text is not one of its results.
        /// </summary>
        public static string AESDecrypt(string hex)
        {
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("Odd length of encrypted text");
            }
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            using (Aes aes = Aes.Create())
            using (ICryptoTransform dec = aes.CreateDecryptor(Key, IV))
            {
                return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// The name put in a fetch URL for a local file; AESDecrypt gives the path back.
        /// </summary>
        public string ChangetheFileName(string fileName)
        {
            return AESEncrypt(fileName);
        }

        /// <summary>
        /// MD5 of the file's contents as lower-case hex.
        /// </summary>
        public string GetMD5HashFromFile(string fileName)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return BitConverter.ToString(md5.ComputeHash(file)).Replace("-", "").ToLower();
            }
        }
    }
}
