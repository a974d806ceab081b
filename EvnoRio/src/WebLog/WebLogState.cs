/*
 * Persists per-source checkpoint and scan state as indented JSON. Load falls back to a fresh state
 * when the file is missing, unreadable or deserializes to null. For creates source entries on
 * demand, and Save writes a temporary file and then moves it over the target.
 */
using System.IO;
using System.Text.Json;

namespace EvnoRio.WebLog;

/// <summary>每個 IIS 來源的檢查點與巡檢狀態。</summary>
public sealed class WebLogState
{
    public int Version { get; set; } = 1;
    /// <summary>全域來源游標。總彙整用 Count 取餘數，不必知道目前設定了幾個來源。</summary>
    public int NextSourceIndex { get; set; }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>來源金鑰 → 狀態（鍵不分大小寫）。</summary>
    public Dictionary<string, WebLogSourceState> Sources { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>取得來源狀態；沒有就建立。</summary>
    public WebLogSourceState For(string key)
    {
        // Stores the new entry in the dictionary, so changes the caller makes to the returned
        // state are kept and saved.
        if (!Sources.TryGetValue(key, out var st)) Sources[key] = st = new WebLogSourceState();
        return st;
    }

    public static WebLogState Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<WebLogState>(File.ReadAllText(path), Json) ?? new WebLogState();
        }
        catch { /* 狀態讀不到就從新的狀態開始，不影響服務 */ }
        return new WebLogState();
    }

    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created and the current directory
        // is used.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        // The old file is replaced only after the full text is written, so a failed write leaves
        // the previous state file in place.
        File.Move(tmp, path, overwrite: true);
    }
}
