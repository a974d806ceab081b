/*
 * Builds and reads license codes that carry a product serial, a machine code, start and end dates,
 * and a day count. GenerateLicenseCode joins these fields with '#' and AES-CBC encrypts the text
 * with the class key and IV into Base64. It then Base32-encodes the bytes of that Base64 text and
 * inserts a dash every four characters. ParseLicenseCode undoes these steps in reverse and splits
 * the plaintext on '#'. The Base32 helpers use the A–Z, 2–7 alphabet with no padding characters.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Linq;
using System.IO;
using System.Runtime.ExceptionServices;

namespace EvnoRio
{
    public class LicenseTool
    {
        // 固定 AES 金鑰與 IV
        internal static readonly string AesKey = "PLACEHOLDER_KEY!";
        internal static readonly string AesIV = "PLACEHOLDER_IV!!";

        /// <summary>
        /// 動態生成授權碼
        /// </summary>
        /// <param name="productSN">產品 SN</param>
        /// <param name="machineCode">機器碼</param>
        /// <param name="authDays">授權天數</param>
        /// <param name="authStartDate">授權起算日（依中心到期日計算產生時指定；省略=今天）</param>
        /// <returns>授權碼</returns>
        public static string GenerateLicenseCode(string productSN, string machineCode, int authDays, DateTime? authStartDate = null)
        {
            // Blank serial or machine code and non-positive day counts are rejected with
            // ArgumentException before anything is encrypted.
            if (string.IsNullOrWhiteSpace(productSN) || string.IsNullOrWhiteSpace(machineCode))
                throw new ArgumentException("產品序號、機器碼不可為空");

            if (authDays <= 0)
                throw new ArgumentException("授權天數錯誤");

            // Only the yyyyMMdd date is stored, so any time part of authStartDate is dropped. The
            // end date is authDays after the start: a 30-day license starting on day D ends on
            // D+30, and the text also records 30.
            DateTime start = authStartDate ?? DateTime.Today;
            DateTime end = start.AddDays(authDays);

            // ParseLicenseCode reads the fields by position after splitting on '#', so the serial
            // and machine code are expected not to contain '#'.
            string plainText = $"{productSN}#{machineCode}#{start:yyyyMMdd}#{end:yyyyMMdd}#{authDays}";

            string encrypted = AesEncrypt(plainText, AesKey, AesIV);
            byte[] cipherBytes = Encoding.UTF8.GetBytes(encrypted);

            string base32 = ToBase32String(cipherBytes).TrimEnd('=');
            return FormatWithDash(base32, 4);
        }

        public static (string ProductSN, string MachineCode, DateTime StartDate, DateTime EndDate, int AuthDays) ParseLicenseCode(string licenseCode)
        {
            // Dashes are removed and letters uppercased, so a code typed in lowercase, or with
            // dashes in other places, decodes the same way.
            string normalized = licenseCode.Replace("-", "").ToUpper();
            byte[] decodedBytes = FromBase32String(normalized);
            string encrypted = Encoding.UTF8.GetString(decodedBytes);

            // Nothing here catches errors, so an invalid code surfaces as an exception from Base64
            // decoding, decryption, date parsing or indexing into parts.
            string plain = AesDecrypt(encrypted, AesKey, AesIV);
            var parts = plain.Split('#');

            return (
                parts[0],
                parts[1],
                DateTime.ParseExact(parts[2], "yyyyMMdd", null),
                DateTime.ParseExact(parts[3], "yyyyMMdd", null),
                int.Parse(parts[4])
            );
        }

        public static string AesEncrypt(string plainText, string key, string iv)
        {
            using var aes = Aes.Create();
            // Keys shorter than 16 characters are padded with '0' up to 16. Longer keys are kept
            // whole, so their UTF-8 byte count must itself be a valid AES key size.
            aes.Key = Encoding.UTF8.GetBytes(key.PadRight(16, '0'));
            aes.IV = Encoding.UTF8.GetBytes(iv.PadRight(16, '0'));
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
            var inputBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] resultBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            return Convert.ToBase64String(resultBytes);
        }

        public static string AesDecrypt(string encrypted, string key, string iv)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(key.PadRight(16, '0'));
            aes.IV = Encoding.UTF8.GetBytes(iv.PadRight(16, '0'));
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            byte[] encryptedBytes = Convert.FromBase64String(encrypted);
            byte[] decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
            return Encoding.UTF8.GetString(decryptedBytes);
        }

        public static string ToBase32String(byte[] data)
        {
            StringBuilder result = new StringBuilder();
            // data[0] requires at least one input byte; the Base64 cipher text passed in by
            // GenerateLicenseCode is never empty.
            int buffer = data[0];
            int next = 1;
            int bitsLeft = 8;

            // Trace for the single byte 0xFF: the top 5 bits give index 31, '7', leaving 3 bits.
            // No data remains, so 2 zero bits are appended, giving 11100, index 28, '4'; bitsLeft
            // is then 0 and the result is "74".
            while (bitsLeft > 0 || next < data.Length)
            {
                if (bitsLeft < 5)
                {
                    if (next < data.Length)
                    {
                        // buffer is never masked; older bits drift toward the top of the int and
                        // eventually shift out, which does no harm because only the 5 bits just
                        // below bitsLeft are ever read.
                        buffer <<= 8;
                        buffer |= data[next++] & 0xFF;
                        bitsLeft += 8;
                    }
                    else
                    {
                        int pad = 5 - bitsLeft;
                        buffer <<= pad;
                        bitsLeft += pad;
                    }
                }

                int index = (buffer >> (bitsLeft - 5)) & 0x1F;
                bitsLeft -= 5;

                result.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[index]);
            }

            return result.ToString();
        }

        public static byte[] FromBase32String(string input)
        {
            // Output length is floor(chars × 5 / 8); leftover bits under 8 are the encoder's zero
            // padding and are discarded. Decoding "74" gives 1 byte: buffer 1020 with 10 bits, and
            // (1020 >> 2) & 0xFF = 0xFF.
            byte[] output = new byte[input.Length * 5 / 8];
            int buffer = 0, bitsLeft = 0, count = 0;

            foreach (char c in input)
            {
                buffer <<= 5;
                buffer |= "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
                bitsLeft += 5;

                if (bitsLeft >= 8)
                {
                    output[count++] = (byte)((buffer >> (bitsLeft - 8)) & 0xFF);
                    bitsLeft -= 8;
                }
            }

            return output;
        }

        public static string FormatWithDash(string s, int block = 4)
        {
            // Example: "ABCDEFGHIJ" becomes "ABCD-EFGH-IJ", with the short remainder appended as a
            // final group.
            var parts = Enumerable.Range(0, s.Length / block)
                                  .Select(i => s.Substring(i * block, block))
                                  .ToList();
            if (s.Length % block > 0)
                parts.Add(s.Substring(s.Length - (s.Length % block)));
            return string.Join("-", parts);
        }
    }
}
