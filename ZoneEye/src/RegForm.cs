/*
 * Registration window. The constructor sets up a repository over the configured database. A timer
 * polls the license and warns once when it has expired. The visible authorize button checks a
 * typed activation code against the product serial, this machine's code and today's date, then
 * stores it in the HKLM registry and in the database. A hidden button builds a code from serial,
 * date and day count through the XOR routine StringEnDeCodecn, which relies on ASCII and
 * Character. Another button saves an AES-encrypted machine code to a text file.
 */
using Dapper;
using Microsoft.Win32;
using System.Data;
using ZoneEye.Module.Repositories;
using EvnoRio;
using EvnoRio.DataAccess;
using EvnoRio.Licensing;

namespace ZoneEye;

public partial class RegForm : Form
{
    /// <summary>
    /// Created once in the constructor and used by button2_Click to save the accepted code and
    /// serial.
    /// </summary>
    private readonly RegFormRepository _regFormRepo;
    /// <summary>
    /// Set the first time timer1_Tick sees an expired license, so the warning box appears at most
    /// once for each form instance.
    /// </summary>
    private bool _expiredNoticeShown;
    /// <summary>
    /// Code page 65001 is UTF-8. ASCII, IsTwoBytesChar and Character all encode and decode with it,
    /// so the XOR round trip depends on the three sharing this value.
    /// </summary>
    private int CodePage = 65001;

    public RegForm()
    {
        string DatabaseType = Utility.DatabaseType;
        string ConnectionString = Utility.ConnectionString;
        InitializeComponent();
        // The provider is built from Utility's database type and connection string. The repository
        // below is given the same database type again.
        IDatabaseProvider dbProvider = DatabaseFactory.CreateDatabaseProvider(DatabaseType, ConnectionString);

        // 從登錄檔讀取現有授權碼
        string LKey = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\PrinoRen\\ZoneEye", "LKey", "查無授權資料，請洽悅鼎軟體。");

        _regFormRepo = new RegFormRepository(dbProvider, Utility.DatabaseType);

        LicenseKeyGenerator keyGen = new LicenseKeyGenerator();
    }

    // 取得產品啟動碼
    private void button1_Click(object sender, EventArgs e)
    {
        // Stays 0 when no radio button is checked.
        int AuthDay = 0;
        if (AuthDayRdo1.Checked)
        {
            AuthDay = 365;
        }
        else
        if (AuthDayRdo2.Checked)
        {
            AuthDay = 30;
        }
        else
        if (AuthDayRdo3.Checked)
        {
            // For the custom option, non-numeric input stops here with a prompt, and no code is
            // produced.
            if (Int32.TryParse(AuthDayTxt.Text, out int aa) == false)
            {
                MessageBox.Show("請輸入數字");
                return;
            }
            AuthDay = int.Parse(AuthDayTxt.Text);
        }
        string strAuthDate = AuthDateTxt.Text;
        string ProductSN = ProductSNTxt.Text;
        // The fields are joined with '#' and uppercased. For example, serial "ab1", an empty date
        // and 30 days give "AB1##30".
        string expression = (ProductSN + "#" + strAuthDate + "#" + AuthDay).ToUpper();
        // The joined text is scrambled by XOR before ProductKey turns it into the code shown in
        // ActionCodeTxt.
        string expression2 = StringEnDeCodecn(expression);

        LicenseKeyGenerator key = new LicenseKeyGenerator();
        string value = key.ProductKey(expression2);
        ActionCodeTxt.Text = value;
    }

    /// <summary>
    /// 對字符串進行加密/解密
    /// </summary>
    /// <param name="strSource"></param>
    /// <returns></returns>
    public string StringEnDeCodecn(string strSource)
    {
        // Each character's code is XORed with 5, so running the result through again restores the
        // input. For example, 'A' is 65 and 65 ^ 5 = 64 gives '@'; then 64 ^ 5 = 65 gives 'A'
        // back.
        long _asc = 0, _key = 5;
        string _s;
        string _result = "";
        for (int i = 0; i < strSource.Length; i++)
        {
            _s = strSource.Substring(i, 1);
            _asc = ASCII(_s);
            // For a two-byte character, ASCII returns a negative value, and XOR with 5 changes
            // only the low byte. For example, bytes 0xC3 0xA9 give 0xC3A9 − 65536 = −15447, which
            // becomes −15444, that is, bytes 0xC3 0xAC.
            _asc = _asc ^ _key;
            _result += Character(_asc);
        }
        // When the whole XOR output is exactly "?", the source is copied back character by
        // character through ASCII and Character, with no XOR. Empty input yields "".
        if (_result == "?")
        {
            _result = "";
            for (int i = 0; i < strSource.Length; i++)
            {
                _s = strSource.Substring(i, 1);
                _asc = ASCII(_s);
                _result += Character(_asc);
            }
        }
        return _result;
    }

    /// <summary>
    /// 判断是否双字节
    /// </summary>
    /// <param name="chr"></param>
    /// <returns></returns>
    public bool IsTwoBytesChar(string chr)
    {
        string chr1 = chr.ToString();
        // True only when the UTF-8 encoding of the string is exactly two bytes. One-byte and
        // three-byte characters both return false.
        if (System.Text.Encoding.GetEncoding(CodePage).GetByteCount(chr1) == 2)
            return true;
        else return false;
    }

    /// <summary>
    /// 获得字符串ASCII
    /// </summary>
    /// <param name="chr"></param>
    /// <returns></returns>
    public int ASCII(string chr)
    {
        byte[] array = System.Text.Encoding.GetEncoding(CodePage).GetBytes(chr);

        // Two-byte characters are packed high byte first and shifted down by 65536, so they come
        // out negative. Any other input returns only its first byte.
        if (IsTwoBytesChar(chr))
            return ((int)(array[0]) * 256 + ((int)(array[1]))) - 65536;
        else
            return (int)(array[0]);
    }

    /// <summary>
    /// 对ASCII码进行还原
    /// </summary>
    /// <param name="asc"></param>
    /// <returns></returns>
    public string Character(long asc)
    {
        System.Text.Encoding en = System.Text.Encoding.GetEncoding(CodePage);
        // Convert.ToInt16 keeps the value in 16 bits. BitConverter returns those bytes in machine
        // order, which puts the low byte first on little-endian hardware.
        byte[] array = BitConverter.GetBytes(Convert.ToInt16(asc));
        string ss = String.Empty;
        // Negative values from ASCII take the two-byte path, with the bytes swapped back to
        // high-first before decoding. Values from 0 to 255 decode as a single byte.
        if (asc < 0 || asc > 255)
        {
            byte[] bb = new byte[2];
            bb[0] = array[1];
            bb[1] = array[0];
            ss = en.GetString(bb);
        }
        else
        {
            byte[] bb = new byte[1];
            bb[0] = array[0];
            ss = en.GetString(bb);
        }
        return ss;
    }

    // 顯示到期警示視窗（只顯示一次）
    private void timer1_Tick(object sender, EventArgs e)
    {
        // The designer sets the timer to fire every 30 seconds. Once the notice has been shown,
        // later ticks return at once.
        if (_expiredNoticeShown) return;
        LicenseInfo info = ScanLicense.GetLicenseInfo("");
        if (info.IsExpired)
        {
            _expiredNoticeShown = true;
            MessageBox.Show(info.ErrorMessage, "產品授權註冊", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void AuthDayRdo1_CheckedChanged(object sender, EventArgs e)
    {

    }

    private void AuthDayRdo3_CheckedChanged(object sender, EventArgs e)
    {
        // Unchecking also clears the box, so a hidden custom day count is not left behind.
        if (AuthDayRdo3.Checked == true)
        {
            AuthDayTxt.Visible = true;
        }
        else
        {
            AuthDayTxt.Visible = false;
            AuthDayTxt.Text = "";
        }
    }

    // 立即授權：先確認產品序號與機器碼，驗證通過後寫入登錄檔並登錄產品序號
    private void button2_Click(object sender, EventArgs e)
    {
        // The serial is trimmed and uppercased before the comparison. The activation code is only
        // trimmed here and is uppercased after it passes the checks.
        string productSn = ProductSNTxt.Text.Trim().ToUpper();
        string actionCode = ActionCodeTxt.Text.Trim();

        try
        {
            // Empty input and codes not in the V2 format both stop here, each with its own
            // warning.
            if (!LicenseV2.IsV2Format(actionCode))
            {
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(actionCode)
                        ? "請輸入啟動碼。"
                        : "此啟動碼為舊版格式，2.1 起需使用新版啟動碼（ZE2- 開頭），請洽悅鼎軟體。",
                    "產品授權註冊",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            LicenseV2Result decoded = LicenseV2.Decode(actionCode);
            // Decoding can report failure or return no data. Either way its message is shown and
            // nothing is written.
            if (!decoded.IsOk || decoded.Data == null)
            {
                MessageBox.Show(decoded.Message, "產品授權註冊", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            LicenseV2Data data = decoded.Data;
            string currentMachineCode = MachineCodeV2.GetMachineCode();
            // Checks the decoded data against the typed serial, this machine's code and today's
            // date, with the literal 2 passed through as given.
            LicenseV2Result check = LicenseV2.CheckForRegistration(data, productSn, currentMachineCode, DateTime.Today, 2);
            if (!check.IsOk)
            {
                MessageBox.Show(check.Message, "產品授權註冊", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 寫入登錄檔授權碼（以新版啟動碼寫入）
            string normalized = actionCode.ToUpperInvariant();
            // Opened through the 32-bit registry view, so the value lands where 32-bit readers of
            // that path look. Writing under HKLM needs administrator rights, which is why
            // UnauthorizedAccessException has its own handler.
            using (RegistryKey HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey key = HKLM.CreateSubKey(@"SOFTWARE\PrinoRen\ZoneEye", writable: true))
            {
                key.SetValue("LKey", normalized, RegistryValueKind.String);
            }

            // 登錄產品序號（registry 亦存一份）
            DynamicParameters dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("License", normalized, null, null, null, null, null);
            dynamicParameters.Add("ActCode", normalized, null, null, null, null, null);
            dynamicParameters.Add("ProductSN", data.ProductSN, null, null, null, null, null);
            // This runs after the registry write, so if the database save throws, the registry
            // already holds the new code and the general handler reports the failure. The saved
            // serial comes from the decoded code, not from the text box.
            _regFormRepo.AuthorizeSave(dynamicParameters);

            MessageBox.Show($"註冊成功！\n\n產品序號：{data.ProductSN}\n可用版本：{data.MajorVersionText}\n到期日：{data.ExpireDateText}", "產品授權註冊", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The form closes only on full success. Every failure path leaves it open for another
            // attempt.
            Close();
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show("寫入授權資料失敗：權限不足，請以系統管理員身分執行 ZoneEye。", "產品授權註冊", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"註冊失敗：{ex.Message}", "產品授權註冊", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // 下載機器碼資訊檔
    private void button3_Click(object sender, EventArgs e)
    {
        LicenseKeyGenerator keyGenerator = new LicenseKeyGenerator();
        string machineCode = MachineCodeV2.GetMachineCode();
        // The machine code is AES-encrypted before it is written, so the file does not carry it in
        // plain form.
        string machineCodeEncrypted = keyGenerator.AES_Encrypt(machineCode, "<AES_KEY>", "<AES_IV>");
        string machineName = Environment.MachineName;

        // The last line shows CountPresent's result over 3, with Math.Max turning a negative
        // result into 0.
        string content =
            $"主機名稱：{machineName}\r\n" +
            $"機器碼：{machineCodeEncrypted}\r\n" +
            $"項目：{Math.Max(0, MachineCodeV2.CountPresent(machineCode))}/{3}";

        using (var sfd = new SaveFileDialog())
        {
            sfd.Title = "儲存機器碼資訊";
            sfd.FileName = $"{machineName}_machine.txt";
            sfd.Filter = "文字檔案 (*.txt)|*.txt";

            DialogResult ret = sfd.ShowDialog();
            // Cancelling the dialog writes nothing. When saved, the file is written as UTF-8.
            if (ret == DialogResult.OK)
            {
                File.WriteAllText(sfd.FileName, content, System.Text.Encoding.UTF8);
                MessageBox.Show("已儲存檔案：\n" + sfd.FileName);
            }
        }
    }

}
