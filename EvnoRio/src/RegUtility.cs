/*
 * Reads string values from subkeys of the current user's registry hive, and shifts text character
 * by character through its ASCII codes by a signed offset.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace EvnoRio
{
    public class RegUtility
    {
        public enum SNKeyNumLength : int
        {
            SN4 = 4,
            SN8 = 8,
            SN12 = 12,
        }

        //讀取SubKey的值
        public string ReadSubKeyValue(string subKey, string key)
        {
            string result = string.Empty;
            // OpenSubKey returns null for a missing subkey, and GetValue returns null for a
            // missing value. Both cases, like an empty stored value, yield an empty string.
            using (RegistryKey subReg = Registry.CurrentUser.OpenSubKey(subKey))
            {
                if (subReg != null)
                {
                    result = subReg.GetValue(key)?.ToString() ?? string.Empty;
                    subReg.Close();
                }
            }
            return result;
        }

        //====================================================================
        //開始: 加密解密轉換方法
        //====================================================================
        //簡單轉換偏移量加密解密函數
        public string Encryptstring(string EncryptString, int offset, bool IsEncrypt)
        {
            string sReturn = string.Empty;
            System.Text.Encoding ASCII = System.Text.Encoding.ASCII;

            for (int i = 0; i < EncryptString.Length; i++)
            {
                //取得字元的ASCII碼
                int iAscII = System.Convert.ToInt32(ASCII.GetBytes(EncryptString[i].ToString())[0]);

                //偏移字元
                if (IsEncrypt == true)
                {
                    iAscII = iAscII + offset;
                }
                else
                {
                    iAscII = iAscII - offset;
                }

                //回傳字串值
                byte[] TmpBytes = new byte[1];
                // Convert.ToByte throws OverflowException outside 0–255; for example, z (122)
                // reversed with offset 200 gives -78. Codes 128–255 decode back as ?, so a round
                // trip holds only while shifted codes stay within 0–127, as when A (65) with
                // offset 3 becomes D (68).
                TmpBytes[0] = System.Convert.ToByte(iAscII);
                sReturn = sReturn + ASCII.GetString(TmpBytes);
            }
            return sReturn;
        }

    }
}
