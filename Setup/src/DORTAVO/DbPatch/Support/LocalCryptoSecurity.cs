/*
 * Converts between bytes and uppercase hex, hashes text with SHA-1, and encrypts strings with
 * Rijndael under a password, returning Base64. Encrypt and Decrypt both derive key and IV through
 * GenerateKeys, so text round-trips only with the same password. Both encode text with
 * Encoding.Default, so the same default encoding is needed at both ends.
 */
using System;
using System.Data;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace DORTAVO.DbPatch.Support {
    /// <summary>
    /// ローカルで有効な暗号化関数提供クラス。
    /// </summary>
    public static class LocalCryptoSecurity {
        public static string ByteArrayToHexString(byte[] data) {
            if (data == null) {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();

            foreach (byte item in data) {
                // "x" gives lowercase hex without padding, so single-digit values get a leading
                // zero. Byte 10 becomes "a", then "0a", and the final ToUpper makes it "0A".
                string temp = item.ToString("x");
                if (temp.Length < 2) {
                    temp = string.Format("0{0}", temp);
                }
                sb.Append(temp);
            }

            return sb.ToString().ToUpper();
        }

        public static byte[] HexStringToByteArray(string data) {

            if (data == null || data.Length <= 0) {
                return new byte[0];
            }

            // Odd-length input gets a leading zero: "ABC" becomes "0ABC", giving bytes 0x0A and
            // 0xBC. A non-hex character makes byte.Parse throw.
            if (data.Length % 2 != 0) {
                data = string.Format("0{0}", data);
            }

            byte[] result = new byte[data.Length / 2];

            int j = 0;
            for (int i = 0; i < data.Length; i += 2) {
                char s1 = data[i];
                char s2 = data[i + 1];

                string t1 = string.Format("{0}{1}", s1.ToString(), s2.ToString());

                result[j] = byte.Parse(t1, System.Globalization.NumberStyles.HexNumber);
                j++;
            }

            return result;
        }

        public static byte[] GenerateSHA1Key(string text) {
            return GenerateSHA1Key(text, null);
        }

        public static byte[] GenerateSHA1Key(string text, Encoding encoding) {

            // Null or empty text returns an empty array, not the hash of zero bytes.
            if (text == null || text.Length <= 0) {
                return new byte[0];
            }

            if (encoding == null) {
                // Without an encoding, text is hashed as UTF-16 little-endian.
                encoding = Encoding.Unicode;
            }

            using SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();

            return sha.ComputeHash(encoding.GetBytes(text));
        }

        public static string Encrypt(string StringData, string Password) {

            byte[] sourceBytes = Encoding.Default.GetBytes(StringData);

            using RijndaelManaged rmd = new RijndaelManaged();

            byte[] encBytes;
            byte[] key = null;
            byte[] iv = null;

            GenerateKeys(Password, out key, out iv);

            using (MemoryStream ms = new MemoryStream()) {
                using (CryptoStream cryptStream = new CryptoStream(ms, rmd.CreateEncryptor(key, iv), CryptoStreamMode.Write)) {
                    cryptStream.Write(sourceBytes, 0, sourceBytes.Length);
                    // FlushFinalBlock writes the final padded block; reading the buffer before it
                    // would lose the last block.
                    cryptStream.FlushFinalBlock();
                    encBytes = ms.ToArray();
                }
            }

            return Convert.ToBase64String(encBytes, Base64FormattingOptions.None);

        }

        public static string Decrypt(string EncData, string Password) {
            // The input must be valid Base64, or this throws before any decryption.
            byte[] encBytes = Convert.FromBase64String(EncData);

            using RijndaelManaged rmd = new RijndaelManaged();

            byte[] sourceBytes;
            byte[] key = null;
            byte[] iv = null;

            GenerateKeys(Password, out key, out iv);

            using (MemoryStream ms = new MemoryStream()) {
                using (CryptoStream cryptStream = new CryptoStream(ms, rmd.CreateDecryptor(key, iv), CryptoStreamMode.Write)) {
                    cryptStream.Write(encBytes, 0, encBytes.Length);
                    cryptStream.FlushFinalBlock();
                    sourceBytes = ms.ToArray();
                }
            }

            return Encoding.Default.GetString(sourceBytes);

        }

        private static void GenerateKeys(string password, out byte[] key, out byte[] iv) {
            using SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();

            // The password's UTF-16 bytes are hashed to 20 bytes.
            byte[] passwordBytes = sha.ComputeHash(Encoding.Unicode.GetBytes(password));

            key = new byte[32];

            int s = key.Length - 1;
            int p = passwordBytes.Length - 1;

            // Copies the hash right-aligned into the 32-byte key: key[31] gets hash[19] and so on
            // down to key[12] getting hash[0], and key[0] to key[11] are zero.
            while (s >= 0) {
                if (p >= 0) {
                    key[s] = passwordBytes[p];
                } else {
                    key[s] = 0;
                }
                s--;
                p--;
            }

            iv = new byte[16];

            int d = iv.Length - 1;
            s = key.Length - 1;

            // The 16-byte IV is the last 16 key bytes, key[16] to key[31], which are hash bytes 4
            // to 19.
            while (d >= 0) {
                iv[d] = key[s];
                d--;
                s--;
            }
        }
    }
}
