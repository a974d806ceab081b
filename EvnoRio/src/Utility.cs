using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using Dapper;
using EvnoRio.DataAccess;
using EvnoRio.Enum;

namespace EvnoRio;

/// <summary>
/// 共用工具：資料庫設定、config.ini、事件紀錄（EventLog）、加解密與雜湊、服務與郵件；
/// 檔案複製、雜湊與備份壓縮在 Utility.Files.cs。
/// </summary>
public partial class Utility
{
    private static string? _databaseType;
    private static string? _connectionString;

    /// <summary>config.ini 讀寫（預設為 PathHelper.GetConfigPath()）。</summary>
    public static IniConfigReader ConfigReader { get; set; } = new IniConfigReader();

    /// <summary>"MSSQL" 或 "SQLite"：config.ini [Database] DatabaseType，未設定時為 SQLite。</summary>
    public static string DatabaseType
    {
        get => _databaseType ??= string.Equals(ConfigReader.GetString("Database", "DatabaseType", "SQLite"), "MSSQL",
            StringComparison.OrdinalIgnoreCase) ? "MSSQL" : "SQLite";
        set => _databaseType = value;
    }

    /// <summary>config.ini [Database] ConnectionString；未設定時為 Data 目錄下的 HashFile.db3。</summary>
    public static string ConnectionString
    {
        get
        {
            if (_connectionString == null)
            {
                string cs = ConfigReader.GetString("Database", "ConnectionString", "");
                _connectionString = cs.Length > 0 ? cs : "Data Source=" + Path.Combine(PathHelper.GetDataPath(), "HashFile.db3");
            }
            return _connectionString;
        }
        set => _connectionString = value;
    }

    // ---------------------------------------------------------------- 事件紀錄

    /// <summary>寫一筆事件紀錄（EventLog：No＝代碼、Content、CreateDate）；寫不進 DB 只記本機 ErrLog。</summary>
    public static void WriteLog(EventCode code, string content) =>
        InsertEventLog(((int)code).ToString(), content);

    /// <summary>舊版三碼代碼：依 EventCodeCatalog.LegacyMap（含內容前綴）轉成新代碼後寫入。</summary>
    public static void WriteLog(string legacyCode, string content) =>
        InsertEventLog(EventCodeCatalog.MapLegacy(legacyCode, content) is EventCode code ? ((int)code).ToString() : legacyCode, content);

    public static Task WriteLogAsync(EventCode code, string content) =>
        Task.Run(() => WriteLog(code, content));

    /// <summary>只寫本機文字 ErrLog（category 為來源標記）。</summary>
    public static void WriteLogToTextFile(string category, string text) =>
        Logger.ErrLog(text, category);

    /// <summary>略過項目的警告：寫本機 log（WARN）與一筆 ActionLog（Result=Skip）。</summary>
    public static void LogWarning(ActionType action, string message)
    {
        Logger.Log(message, "WARN", null);
        ActionLogger.WriteInstant(null, Logger.Service, action, ActionResult.Skip, message: message);
    }

    private static void InsertEventLog(string no, string content)
    {
        try
        {
            using var conn = DatabaseFactory.CreateDatabaseProvider(DatabaseType, ConnectionString).GetConnection();
            conn.Execute("INSERT INTO EventLog(No, Content, CreateDate) VALUES(@No, @Content, @CreateDate)",
                new { No = no, Content = content, CreateDate = DateTime.Now });
        }
        catch (Exception ex)
        {
            Logger.ErrLog($"寫入事件紀錄失敗（{no}）{content}：{ex.Message}", nameof(WriteLog));
        }
    }

    // ---------------------------------------------------------------- 加解密與雜湊

    /// <summary>以 LicenseTool 的固定金鑰加密（AES-CBC，Base64）。</summary>
    public static string AES_Encrypt(string plainText) => LicenseTool.AesEncrypt(plainText, LicenseTool.AesKey, LicenseTool.AesIV);

    /// <summary>以 LicenseTool 的固定金鑰解密；密文不符時丟例外。</summary>
    public static string AES_Decrypt(string cipherText) => LicenseTool.AesDecrypt(cipherText, LicenseTool.AesKey, LicenseTool.AesIV);

    public static string AES_Encrypt(string plainText, string key, string iv) => LicenseTool.AesEncrypt(plainText, key, iv);

    public static string AES_Decrypt(string cipherText, string key, string iv) => LicenseTool.AesDecrypt(cipherText, key, iv);

    /// <summary>UTF-8 內容的 SHA-256（小寫 hex）。</summary>
    public static string HashDataWithSHA256(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// 登入密碼的儲存值：PBKDF2-SHA256 加隨機鹽，「鹽:金鑰」兩段 Base64（57 字，放得進原本 64 字的 SHA-256 hex 欄位）。
    /// </summary>
    public static string HashPassword(string password)
    {
        byte[] salt = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(DerivePasswordKey(password, salt));
    }

    /// <summary>比對密碼與儲存值；沒有「:」的是出廠或舊版留下的 SHA-256 hex。</summary>
    public static bool VerifyPassword(string password, string stored)
    {
        if (string.IsNullOrEmpty(stored)) return false;
        int sep = stored.IndexOf(':');
        if (sep < 0) return string.Equals(stored, HashDataWithSHA256(password), StringComparison.OrdinalIgnoreCase);
        byte[] key = DerivePasswordKey(password, Convert.FromBase64String(stored.Substring(0, sep)));
        return CryptographicOperations.FixedTimeEquals(key, Convert.FromBase64String(stored.Substring(sep + 1)));
    }

    private static byte[] DerivePasswordKey(string password, byte[] salt)
    {
        using (var kdf = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256)) return kdf.GetBytes(24);
    }

    /// <summary>
    /// 密碼規則：長度 min～max，只含可見 ASCII（不可含空白與中文），且同時有英文大寫、小寫、數字及符號。
    /// </summary>
    public static bool IsPasswordValid(string password, int minLength, int maxLength) =>
        password != null && password.Length >= minLength && password.Length <= maxLength
        && password.All(c => c > ' ' && c < 127)
        && password.Any(char.IsUpper) && password.Any(char.IsLower) && password.Any(char.IsDigit)
        && password.Any(c => !char.IsLetterOrDigit(c));

    // ---------------------------------------------------------------- 路徑、產品、服務、郵件

    /// <summary>childPath 是否位於 parentPath 之下（真子路徑，不分大小寫；相同路徑為 false）。</summary>
    public static bool IsSubdirectory(string parentPath, string childPath)
    {
        if (string.IsNullOrWhiteSpace(parentPath) || string.IsNullOrWhiteSpace(childPath)) return false;
        char[] seps = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        string parent = Path.GetFullPath(parentPath.Trim()).TrimEnd(seps) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(childPath.Trim()).StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>註冊時寫入 Setting.ProductSN 的產品序號；尚未註冊為 null。</summary>
    public static string? GetProductSN()
    {
        // A missing SQLite file is not created here: the template database is copied in on first run.
        if (DatabaseType != "MSSQL" && !File.Exists(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(ConnectionString).DataSource)) return null;
        using var conn = DatabaseFactory.CreateDatabaseProvider(DatabaseType, ConnectionString).GetConnection();
        return conn.QueryFirstOrDefault<string>(DatabaseType == "MSSQL"
            ? "SELECT TOP 1 ProductSN FROM Setting"
            : "SELECT ProductSN FROM Setting LIMIT 1");
    }

    /// <summary>由執行組件名稱猜出服務名稱（ActionService 常數）；猜不出時回組件名稱，無組件回 Unknown。</summary>
    public static string GuessServiceFromAssembly(Assembly? assembly)
    {
        string? name = assembly?.GetName().Name;
        if (string.IsNullOrEmpty(name)) return ActionService.Unknown;
        foreach (var (part, service) in new[]
        {
            ("UtilService", ActionService.UtilService), ("DataSync", ActionService.DataSync), ("ScanWS", ActionService.ScanWS),
            ("LogWS", ActionService.LogWS), ("WService", ActionService.WService), ("Watchdog", ActionService.Watchdog),
        })
        {
            if (name!.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return service;
        }
        return string.Equals(name, "ZoneEye", StringComparison.OrdinalIgnoreCase) ? ActionService.GUI : name!;
    }

    /// <summary>停止（若未停止）後再啟動 Windows 服務，各等待至多 30 秒。</summary>
    public static void RestartService(string serviceName)
    {
        using var sc = new ServiceController(serviceName);
        if (sc.Status != ServiceControllerStatus.Stopped)
        {
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        Logger.Log("已重新啟動服務：" + serviceName);
    }

    /// <summary>以 MailServers 的 SMTP 設定寄信；收件者可用逗號或分號分隔多位。失敗時丟例外。</summary>
    public void MailTo(MailServer server, string to, string subject, string body)
    {
        using var client = new SmtpClient(server.SMTPHost, int.TryParse(server.Port, out int port) ? port : 25)
        {
            EnableSsl = server.EnableSsl,
            Credentials = string.IsNullOrEmpty(server.Account) ? null : new NetworkCredential(server.Account, server.Password),
        };
        using var mail = new MailMessage
        {
            From = new MailAddress(server.SenderMail, server.SenderName),
            Subject = subject,
            Body = body,
            IsBodyHtml = true,
        };
        foreach (var address in to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            mail.To.Add(address.Trim());
        client.Send(mail);
    }
}
