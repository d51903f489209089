/*
 * Static helpers for hex text conversion, SHA-1 hashing and password-based Rijndael encryption of
 * byte arrays. Encrypt and Decrypt both derive their key and IV through GenerateKeys from the
 * password, so decryption needs the same password string that was used to encrypt. No method keeps
 * state between calls. ByteArrayToHexString always writes two digits per byte, so its output has
 * even length and HexStringToByteArray turns it back into the original bytes.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace DORTAVO.Security.Cryptography
{
    /// <summary>
    /// 秘匿化用のメソッドを提供するクラス
    /// </summary>
    public static class CryptoSecurity
    {
        /// <summary>
        /// バイト配列を16進化したテキストに変換する
        /// </summary>
        /// <param name="data">バイト配列</param>
        /// <returns>16進化したテキスト</returns>
        public static string ByteArrayToHexString(byte[] data)
        {
            // A null array yields an empty string rather than an exception.
            if (data == null)
            {
                return string.Empty;
            }

            System.Text.StringBuilder stringbuilder = new StringBuilder();
            string hex = "";
            foreach (byte b in data)
            {
                // The lowercase "x" format drops leading zeros. Bytes below 0x10 give a single
                // digit, which the next step pads to two.
                hex = b.ToString("x");
                if (hex.Length < 2)
                {
                    hex = string.Format("0{0}", hex);
                }
                stringbuilder.Append(hex);
            }

            // Uppercasing is done once at the end. For example, {0x0A, 0xFF} builds "0aff" and
            // returns "0AFF".
            return stringbuilder.ToString().ToUpper();
        }

        /// <summary>
        /// 16進化したテキストをバイト配列に変換する
        /// </summary>
        /// <param name="data">16進化したテキスト</param>
        /// <returns>バイト配列</returns>
        public static byte[] HexStringToByteArray(string data)
        {
            // Null or empty input gives a zero-length array, never null.
            if (data == null || data.Length <= 0)
            {
                return new byte[0];
            }

            // An odd-length string gets a leading zero so the pairs line up. For example, "ABC"
            // becomes "0ABC" and parses to {0x0A, 0xBC}.
            if (data.Length % 2 != 0)
            {
                data = string.Format("0{0}", data);
            }

            byte[] result = new byte[data.Length / 2];

            int index = 0;
            for (int i = 0; i < data.Length; i += 2)
            {
                char hi = data[i];
                char lo = data[i + 1];
                string hex = string.Format("{0}{1}", hi.ToString(), lo.ToString());
                // Each two-character pair is parsed as hex. A non-hex character makes byte.Parse
                // throw FormatException.
                result[index] = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
                index++;
            }

            return result;
        }

        /// <summary>
        /// 文字列をSHA1を使用してハッシュに変換する
        /// </summary>
        /// <param name="text">対象の文字列</param>
        /// <returns>ハッシュに変換された結果</returns>
        public static byte[] GenerateSHA1Key(string text)
        {
            return GenerateSHA1Key(text, null);
        }

        /// <summary>
        /// 文字列をSHA1を使用してハッシュに変換する
        /// </summary>
        /// <param name="text">対象の文字列</param>
        /// <param name="encoding">対象がバイト配列に変換するときに使用したEncoding</param>
        /// <returns>ハッシュに変換された結果</returns>
        public static byte[] GenerateSHA1Key(string text, Encoding encoding)
        {
            // Null or empty text returns an empty array instead of a 20-byte hash.
            if (text == null || text.Length <= 0)
            {
                return new byte[0];
            }

            if (encoding == null)
            {
                // Defaults to UTF-16 little-endian. This is the same encoding GenerateKeys hashes
                // with, so for a non-empty password GenerateSHA1Key(password) equals the hash that
                // GenerateKeys derives its key from.
                encoding = Encoding.Unicode;
            }
            SHA1CryptoServiceProvider csp = new SHA1CryptoServiceProvider();
            return csp.ComputeHash(encoding.GetBytes(text));

        }

        /// <summary>
        /// バイナリデータを指定したパスワードを使用して暗号化を行う
        /// </summary>
        /// <param name="data">対象のバイナリデータ</param>
        /// <param name="password">暗号化するのに使用するパスワード</param>
        /// <returns>暗号化された結果のバイナリデータ</returns>
        public static byte[] Encrypt(byte[] data, string password)
        {
            RijndaelManaged rm = new RijndaelManaged();
            byte[] bret;
            byte[] key = null;
            byte[] iv = null;
            // The key and IV depend only on the password, so encrypting the same data with the
            // same password always gives the same output.
            GenerateKeys(password, out key, out iv);
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, rm.CreateEncryptor(key, iv), CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                    // FlushFinalBlock writes the padded last block. Without it, ToArray would miss
                    // the tail of the ciphertext.
                    cs.FlushFinalBlock();
                    bret = ms.ToArray();
                }
            }

            return bret;
        }

        /// <summary>
        /// バイナリデータを指定したパスワードを使用して複号化を行う
        /// </summary>
        /// <param name="encData">対象のバイナリデータ</param>
        /// <param name="password">複号化するのに使用するパスワード</param>
        /// <returns>複号化された結果のバイナリデータ</returns>
        public static byte[] Decrypt(byte[] encData, string password)
        {
            RijndaelManaged rm = new RijndaelManaged();
            byte[] bret;
            byte[] key = null;
            byte[] iv = null;
            GenerateKeys(password, out key, out iv);
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, rm.CreateDecryptor(key, iv), CryptoStreamMode.Write))
                {
                    cs.Write(encData, 0, encData.Length);
                    // Padding is removed here. A wrong password or damaged input usually surfaces
                    // as a CryptographicException at this call.
                    cs.FlushFinalBlock();
                    bret = ms.ToArray();
                }
            }
            return bret;
        }

        /// <summary>
        /// 指定したパスワードから暗号化用の鍵を作成する
        /// </summary>
        /// <param name="password">指定したパスワード</param>
        /// <param name="key">作成した鍵</param>
        /// <param name="iv">作成した初期化ベクトル</param>
        private static void GenerateKeys(string password, out byte[] key, out byte[] iv)
        {
            SHA1CryptoServiceProvider csp1 = new SHA1CryptoServiceProvider();
            // A null password makes Encoding.GetBytes throw ArgumentNullException. The hash is
            // always 20 bytes.
            byte[] hash = csp1.ComputeHash(Encoding.Unicode.GetBytes(password));

            key = new byte[32];
            // The hash is copied right-aligned into the 32-byte key. Key bytes 12 to 31 receive
            // hash bytes 0 to 19, and bytes 0 to 11 stay zero.
            for (int x = key.Length - 1, y = hash.Length - 1; x >= 0; x--, y--)
            {
                if (y >= 0)
                {
                    key[x] = hash[y];
                }
                else
                {
                    key[x] = 0;
                }
            }

            // The IV is the last 16 key bytes, which are hash bytes 4 to 19.
            iv = new byte[16];
            for (int x = iv.Length - 1, y = key.Length - 1; x >= 0; x--, y--)
            {
                iv[x] = key[y];
            }
        }
    }
}
