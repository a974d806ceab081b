/*
 * Derives a dashed product key from an identifier by hashing it with SHA-256, and offers AES-CBC
 * encryption and decryption of strings with caller-supplied key and IV text. ProductKey hashes the
 * UTF-8 identifier into lowercase hex. FormatKey then keeps the first 24 hex digits, uppercases
 * them and groups them in fours. The AES methods turn the key and iv strings straight into UTF-8
 * bytes, so those byte counts must be valid AES sizes (16, 24 or 32 bytes for the key, 16 for the
 * IV), or creating the transform throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
namespace EvnoRio
{
    public class LicenseKeyGenerator
    {
         /// <summary>
         /// The result always has the form XXXX-XXXX-XXXX-XXXX-XXXX-XXXX: 29 characters, using only
         /// 0–9 and A–F.
         /// </summary>
         public string ProductKey(string productIdentifier) {
            return FormatKey(EncryptDataWithSHA256(productIdentifier));
        }

        /// <summary>
        /// 計算 Key 和 IV 長度
        /// </summary>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        private void Validate_KeyIV_Length(string key, string iv)
        {
            List<int> lenList = new List<int> { 128, 192, 256 };
            int key_Length = (Encoding.UTF8.GetBytes(key)).Length * 8;
            int iv_Length = (Encoding.UTF8.GetBytes(iv)).Length * 8;
            if (lenList.Contains(key_Length))
            {
                lenList.Contains(iv_Length);
            }
        }
        /// <summary>
        /// AES 加密
        /// </summary>
        /// <param name="plain_text">明文</param>
        /// <param name="key">128 位元密鑰（此專案：字串表示法的 unique string）</param>
        /// <param name="iv">128 位元的 initialization vector（此專案：字串表示法的 Media（Floppy、CD-ROM、USB）ID serial number）</param>
        /// <returns></returns>
        public string AES_Encrypt(string plain_text, string key, string iv)
        {
            Validate_KeyIV_Length(key, iv);
            //Aes 加密物件（密鑰：對稱演算法的機密金鑰；初始化向量）
            var aes = Aes.Create();
            // Each call builds a fresh Aes object, and the IV is caller-fixed, so the same
            // plaintext, key and iv always produce the same Base64 string.
            aes.Mode = CipherMode.CBC;
            //PKCS7 Padding
            //PKCS#7 填充字串由一個位元組序列所組成，每個位元組填充該填充的位元組長度數值。
            //例如，如果區塊大小是 8，一個只貢獻了 6 個位元組的資料區塊，以另外 2 個位元組來進行填充，兩個位元組的數值皆為 0x02。
            aes.Padding = PaddingMode.PKCS7;
            // 執行加密(Byte陣列)
            var encrypted = aes.CreateEncryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv)).TransformFinalBlock(Encoding.UTF8.GetBytes(plain_text), 0, Encoding.UTF8.GetBytes(plain_text).Length);
            // 執行Base64編碼並轉成字串 
            return Convert.ToBase64String(encrypted);
        }
        /// <summary>
        /// AES 解密
        /// </summary>
        /// <param name="base64String">Base64編碼的加密字串</param>
        /// <param name="key">128 位元密鑰（此專案：字串表示法的 unique string）</param>
        /// <param name="iv">128 位元的 initialization vector（此專案：字串表示法的 Media（Floppy、CD-ROM、USB）ID serial number）</param>
        public string AES_Decrypt(string base64String, string key, string iv)
        {
            Validate_KeyIV_Length(key, iv);
            //Aes 解密物件（密鑰：對稱演算法的機密金鑰；初始化向量）
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            //PKCS7 Padding
            //PKCS#7 填充字串由一個位元組序列所組成，每個位元組填充該填充的位元組長度數值。
            //例如，如果區塊大小是 8，一個只貢獻了 6 個位元組的資料區塊，以另外 2 個位元組來進行填充，兩個位元組的數值皆為 0x02。
            aes.Padding = PaddingMode.PKCS7;
            //解密  
            var decryptor = aes.CreateDecryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv));
            byte[] szDeString = null;
            byte[] bTextBytes = null;
            // Failures inside this block are not thrown. Non-Base64 input returns "文字錯誤", and any
            // other failure, such as bad padding from a wrong key, returns "產品註冊碼錯誤", so callers
            // can tell errors apart only by comparing against these strings.
            try
            {
                //ConvertFromBase64Array:編碼的 base64 字串轉換成相等的 8 位元無符號整數陣列
                bTextBytes = Convert.FromBase64String(base64String);
                //加密文字：加密的 Stream（或緩衝區）的輸入和輸出通道，程式碼：CreateDecryptor().TransformFinalBlock
                szDeString = decryptor.TransformFinalBlock(bTextBytes, 0, bTextBytes.Length);
            }
            catch (FormatException)
            {
                //輸入的字元非Base64
                return "文字錯誤";
            }
            catch (System.Exception)
            {
                return "產品註冊碼錯誤";
            }
            //字元加密的位元組流轉字串
            return new System.Text.UTF8Encoding(false).GetString(szDeString);
        }

          //加密 SHA256
        private static string EncryptDataWithSHA256(string plainText) {
            using (var sha256 = SHA256.Create()) {
                var hashedBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(plainText));
                // BitConverter gives dash-separated uppercase pairs; removing the dashes and
                // lowering the case yields 64 lowercase hex characters.
                return BitConverter.ToString(hashedBytes).Replace("-", "").ToLower();
            }
        }

        private static string FormatKey(string productIdentifier) {
            var length = 24;
            var block = 4;

            // Substring(0, 24) needs at least 24 characters, which the 64-character SHA-256 hex
            // string always provides.
            productIdentifier = productIdentifier.Substring(0, length).ToUpper();

            var temp = productIdentifier.ToCharArray();
            var sb = new StringBuilder();

            int i = 0;
            // Trace: j=0 appends temp[0..3] and leaves i=4, so j becomes 3, then 4 after j++, and
            // a dash is added. The last pass starts at j=20 and appends temp[20..23]; i reaches 24
            // and the loop breaks before a trailing dash, giving six blocks and five dashes.
            for (int j = 0; j < length; j++) {
                i = j;
                for (; i < block + j; i++) {
                    sb.Append(temp[i]);
                }
                if (i == length) {
                    break;
                }
                j = i - 1;
                sb.Append("-");
            }
            return sb.ToString();
        }
    }
}
