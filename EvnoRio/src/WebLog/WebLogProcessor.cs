/*
 * Scans the IIS W3C log folder of one source in budgeted rounds, and keeps state for each file
 * between runs. RunSource lists the .log files oldest first, reports files that vanished, went
 * stale or were recreated, and passes each file to ProcessFile. With integrity checking on,
 * ProcessFile fingerprints files with SHA-256 in fixed-size segments and rechecks them. It
 * archives quiet files that are not the newest under one whole-file hash; with integrity checking
 * off, only the read offset is kept. ReadLines turns complete lines after the saved offset into
 * entries, and every byte read or hashed is charged to the shared WebLogBudget.
 */
using System.Security.Cryptography;
using System.Text;

namespace EvnoRio.WebLog;

/// <summary>
/// Counters and findings for one source in one round; RunSource creates a new instance on each
/// call, while ReadTail adds to the instance it is given.
/// </summary>
public sealed class WebLogRoundResult
{
    public string SourceKey { get; init; } = "";
    public int FilesChecked { get; set; }
    public long LinesRead { get; set; }
    public long Entries { get; set; }
    public long ParseErrors { get; set; }
    public long BytesRead { get; set; }
    public long BytesHashed { get; set; }
    public int FilesArchived { get; set; }
    public int FilesVerified { get; set; }
    /// <summary>
    /// Field names that the field maps seen this round report as missing, each listed once.
    /// </summary>
    public List<string> MissingFields { get; } = new();
    public List<WebLogIntegrityIssue> Issues { get; } = new();
    public string? StopReason { get; set; }
    /// <summary>
    /// Bytes not yet read or fingerprinted in files that are not archived, summed at the end of
    /// RunSource.
    /// </summary>
    public long PendingBytes { get; set; }
}



public static class WebLogProcessor
{
    /// <summary>
    /// Byte pattern searched for when scanning backwards for the header line; this match is exact,
    /// unlike the case-insensitive check in ReadLines.
    /// </summary>
    private static readonly byte[] FieldsTag = Encoding.ASCII.GetBytes("#Fields:");

    static WebLogProcessor()
    {
        // Makes non-Unicode ANSI code pages available to Encoding.GetEncoding, which EncodingFor
        // depends on.
        Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Uses UTF-8 when the source asks for it or the file name starts with u_ in any case.
    /// Otherwise it uses the ANSI code page of the current culture, and falls back to UTF-8 if that
    /// page can't be loaded; the UTF-8 instances write no BOM and replace invalid bytes instead of
    /// throwing.
    /// </summary>
    public static Encoding EncodingFor(IisLogSource src, string fileName)
    {
        if (src.LogInUtf8 || fileName.StartsWith("u_", StringComparison.OrdinalIgnoreCase))
            return new UTF8Encoding(false, false);
        try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage); }
        catch { return new UTF8Encoding(false, false); }
    }

    /// <summary>
    /// Sharing read, write and delete lets the file keep being written, renamed or removed while it
    /// is open here.
    /// </summary>
    public static FileStream OpenShared(string path) => new(
        path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024,
        FileOptions.SequentialScan);

    public static WebLogRoundResult RunSource(IisLogSource src, WebLogSourceState st, WebLogBudget budget,
        Action<W3CEntry>? onEntry, WebLogOptions? opt = null, DateTime? nowUtc = null)
    {
        opt ??= new WebLogOptions();
        DateTime now = nowUtc ?? DateTime.UtcNow;
        var r = new WebLogRoundResult { SourceKey = src.Key };
        // A source with no recorded first-seen time is on its first run, which decides below
        // whether existing content is skipped.
        bool firstRun = st.FirstSeenUtc == null;
        if (firstRun) st.FirstSeenUtc = now;

        List<FileInfo> files;
        try
        {
            // Sorted oldest first by last write time, with ties broken by name, so files[^1] is
            // treated as the newest file.
            files = new DirectoryInfo(src.Directory).GetFiles("*.log")
                .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name,
                    StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex)
        {
            // If the folder can't be listed, the round ends with only this issue and LastRunUtc is
            // not updated.
            r.Issues.Add(Issue(src, "", src.Directory, WebLogIssueKind.ReadError,
                "無法列出紀錄資料夾：" + ex.Message));
            return r;
        }
        var existing = new HashSet<string>(files.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);

        DateTime? oldestExisting = files.Count > 0 ? files.Min(f => f.LastWriteTimeUtc) : null;
        foreach (WebLogFileState gone in st.Files.Values.Where(f => !existing.Contains(f.Name)).ToList())
        {
            // A vanished file counts as cleanup only if no remaining file is older (or none
            // remain) and it is past retention. With RetentionDays 30, a file last written 40 days
            // ago and older than every remaining file is CleanedUp, while one newer than the
            // oldest remaining file is Deleted; RetentionDays of 0 or less makes every vanished
            // file Deleted.
            bool wasOldest = oldestExisting is null || gone.LastWriteUtc <= oldestExisting.Value;
            bool pastRetention = opt.RetentionDays > 0 && (now - gone.LastWriteUtc) > TimeSpan.FromDays(opt.RetentionDays);
            var kind = wasOldest && pastRetention ? WebLogIssueKind.CleanedUp : WebLogIssueKind.Deleted;
            // With integrity checking off, vanished files are forgotten without raising an issue.
            if (!opt.IntegrityEnabled) { st.Files.Remove(gone.Name); continue; }
            string detail = kind == WebLogIssueKind.CleanedUp
                ? $"最後寫入 {gone.LastWriteUtc.ToLocalTime():yyyy-MM-dd HH:mm}，超過保留天數 {opt.RetentionDays} 天"
                : $"最後寫入 {gone.LastWriteUtc.ToLocalTime():yyyy-MM-dd HH:mm}，大小 {gone.LastLength:N0} bytes；"
                  + (!wasOldest ? "不是最舊的紀錄檔（中間的檔不見了）"
                                : $"未超過保留天數 {opt.RetentionDays} 天");
            r.Issues.Add(Issue(src, gone.Name, Path.Combine(src.Directory, gone.Name), kind, detail));
            st.Files.Remove(gone.Name);
        }

        // Staleness is judged only from the newest file. The key of name plus write ticks makes
        // the issue fire once per version of the newest file, and clearing the key lets a later
        // stall be reported again.
        if (files.Count > 0 && now - files[^1].LastWriteTimeUtc > opt.StaleAfter)
        {
            string key = files[^1].Name + "|" + files[^1].LastWriteTimeUtc.Ticks;
            if (st.StaleReportedFor != key)
            {
                r.Issues.Add(Issue(src, files[^1].Name, files[^1].FullName, WebLogIssueKind.Stale,
                    $"最新的紀錄檔最後寫入於 {files[^1].LastWriteTimeUtc.ToLocalTime():yyyy-MM-dd HH:mm}" +
                    "；若站台有流量，請確認紀錄是否被關閉"));
                st.StaleReportedFor = key;
            }
        }
        else st.StaleReportedFor = null;

        FileInfo? newest = files.Count > 0 ? files[^1] : null;
        foreach (FileInfo f in files)
        {
            // Once the budget is exhausted, the remaining files are neither counted nor touched
            // this round.
            if (budget.Exhausted) break;
            r.FilesChecked++;
            if (!st.Files.TryGetValue(f.Name, out WebLogFileState? fs))
            {
                // Content that already exists on the first run, or in files last written before
                // the source was first seen, is skipped by starting at the current length; other
                // new files are read from byte 0.
                bool skipExisting = firstRun || (st.FirstSeenUtc is { } first && f.LastWriteTimeUtc < first);
                fs = new WebLogFileState { Name = f.Name, CreationUtc = f.CreationTimeUtc,
                    Offset = skipExisting ? f.Length : 0 };
                st.Files[f.Name] = fs;
            }
            else if (Math.Abs((f.CreationTimeUtc - fs.CreationUtc).TotalSeconds) > 2)
            {
                // A creation time more than 2 seconds away from the recorded one means the file
                // was recreated under the same name, so its state restarts at offset 0. The
                // Replaced issue is raised only with integrity checking on.
                if (opt.IntegrityEnabled)
                    r.Issues.Add(Issue(src, f.Name, f.FullName, WebLogIssueKind.Replaced,
                        $"建立時間由 {fs.CreationUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} 變為 " +
                        $"{f.CreationTimeUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}（原檔被刪除後重建）"));
                fs = new WebLogFileState { Name = f.Name, CreationUtc = f.CreationTimeUtc, Offset = 0 };
                st.Files[f.Name] = fs;
            }

            // Only IOException becomes a ReadError issue; any other exception from ProcessFile
            // propagates out of RunSource.
            try { ProcessFile(src, f, fs, newest, budget, onEntry, opt, now, r); }
            catch (IOException ex)
            { r.Issues.Add(Issue(src, f.Name, f.FullName, WebLogIssueKind.ReadError, ex.Message)); }
            // Taken from the listing snapshot after processing, so later rounds can describe and
            // classify this file if it disappears.
            fs.LastWriteUtc = f.LastWriteTimeUtc;
            fs.LastLength = f.Length;
        }

        // 尚未處理的量：有讀取紀錄或未啟用完整性檢查時以讀取位置計，否則以指紋位置計
        foreach (FileInfo f in files)
            if (st.Files.TryGetValue(f.Name, out WebLogFileState? fs) && !fs.IsArchived)
                r.PendingBytes += Math.Max(0, f.Length - (onEntry is null && opt.IntegrityEnabled
                    ? fs.HashedTo : fs.Offset));
        r.StopReason = budget.StopReason;
        st.LastRunUtc = now;
        return r;
    }

    // ------- 單一檔案 -------

    private static void ProcessFile(IisLogSource src, FileInfo f, WebLogFileState fs, FileInfo? newest,
        WebLogBudget budget, Action<W3CEntry>? onEntry, WebLogOptions opt, DateTime now, WebLogRoundResult r)
    {
        using FileStream s = OpenShared(f.FullName);
        // Length is sampled once, so bytes appended during processing wait for the next round.
        long len = s.Length;

        if (!opt.IntegrityEnabled)
        {
            // Without integrity checking, a shrunken file only pulls the offset back to its end,
            // and with no callback the offset simply follows the length.
            if (len < fs.Offset) fs.Offset = len;
            if (onEntry != null && fs.Offset < len && !budget.Exhausted)
                ReadLines(src, f, fs, s, len, budget, onEntry, opt, r);
            else if (onEntry == null) fs.Offset = len;
            return;
        }

        // ---- 已封存：檔頭不會變，只比對被封存時的長度 ----
        if (fs.IsArchived)
        {
            // Archived state keeps only FinalLength and FinalHash, so the length alone decides
            // between shrunk, unchanged and grown.
            if (len < fs.FinalLength)
            {
                r.Issues.Add(Issue(src, f.Name, f.FullName, WebLogIssueKind.Truncated,
                    $"已封存的紀錄檔由 {fs.FinalLength:N0} bytes 變為 {len:N0} bytes"));
                Rebaseline(fs, len);
                return;
            }
            if (len == fs.FinalLength)
            {
                // The recheck interval counts from the last verification, or else from archiving.
                // The whole-file hash runs only when the budget covers the full length; otherwise
                // it waits for a later round.
                DateTime last = fs.LastVerifiedUtc ?? fs.ArchivedUtc ?? now;
                if (now - last >= opt.VerifyArchivedEvery && budget.Remaining >= len)
                {
                    string h = HashRange(s, 0, len, budget, r);
                    r.FilesVerified++;
                    fs.LastVerifiedUtc = now;
                    if (h != fs.FinalHash)
                    {
                        r.Issues.Add(Issue(src, f.Name, f.FullName, WebLogIssueKind.Modified,
                            "已封存的紀錄檔整檔指紋不符（內容被修改）"));
                        Rebaseline(fs, len);
                        fs.HashedTo = 0;
                    }
                }
                return;
            }
            // 比被封存時長：先複驗封存的部分，之後寫入的當成新的一段
            if (budget.Remaining < fs.FinalLength) return;
            string head = HashRange(s, 0, fs.FinalLength, budget, r);
            if (head != fs.FinalHash)
                r.Issues.Add(Issue(src, f.Name, f.FullName, WebLogIssueKind.Modified,
                    "已封存的紀錄檔被修改後又繼續寫入（原有部分指紋不符）"));
            // The file becomes active again. Segment hashing restarts from byte 0, and reading
            // resumes at the later of the old offset and the archived length.
            long start = Math.Max(fs.Offset, fs.FinalLength);
            Rebaseline(fs, start);
        }

        // ---- 封存判斷：靜默期滿且不是最新檔 → 算整檔指紋後封存 ----
        if (newest != null && !string.Equals(f.Name, newest.Name, StringComparison.OrdinalIgnoreCase)
            && now - f.LastWriteTimeUtc > opt.ArchiveAfter
            && fs.HashedTo == 0 && fs.Segments.Count == 0
            && (onEntry is null || fs.Offset >= len))
        {
            // Reached only for a file that is not the newest, has been quiet longer than
            // ArchiveAfter, has no segment hashes yet and, if a callback is given, is fully read.
            // If the budget can't cover the whole file it returns anyway and retries next round,
            // and raising Offset to the length keeps archived content from being read later.
            if (budget.Remaining >= len)
            {
                fs.FinalHash = HashRange(s, 0, len, budget, r);
                fs.FinalLength = len;
                fs.ArchivedUtc = now;
                fs.LastVerifiedUtc = now;
                fs.Offset = Math.Max(fs.Offset, len);
                r.FilesArchived++;
            }
            return;
        }

        // Everything before the larger of offset and hashed end was seen earlier, so a shorter
        // file was cut. For example, offset 5,000, hashed to 8,000 and length 6,000 reports
        // truncation and restarts at 6,000 with no hashes.
        long hashedEnd = Math.Max(fs.Offset, fs.HashedTo);
        if (len < hashedEnd)
        {
            r.Issues.Add(Issue(src, f.Name, f.FullName, WebLogIssueKind.Truncated,
                $"檔案由至少 {hashedEnd:N0} bytes 變為 {len:N0} bytes（已寫入的紀錄被截短）"));
            Rebaseline(fs, len);
        }

        // Runs before reading so that, without a callback, the branch below can move the offset up
        // to the newly hashed end.
        VerifyAndExtend(src, f, fs, s, len, budget, opt, r);

        // 多於一段時定期從檔頭複驗全部分段
        if (fs.Segments.Count > 1
            && now - (fs.LastVerifiedUtc ??= now) >= opt.VerifyArchivedEvery && budget.Remaining >= fs.HashedTo)
        {
            (bool ok, string at, string whole) = VerifyAllAndFingerprint(s, fs, fs.HashedTo, budget, r);
            r.FilesVerified++;
            fs.LastVerifiedUtc = now;
            if (!ok)
            {
                r.Issues.Add(Issue(src, f.Name, f.FullName, WebLogIssueKind.Modified,
                    "定期複驗發現位置 " + at + " 的內容被修改"));
                // The read offset is kept so entries are not delivered twice; only the
                // fingerprints restart from byte 0.
                long keep = fs.Offset;
                Rebaseline(fs, keep);
            }
        }

        // With a callback, entries are read from the offset; without one, the offset just follows
        // the fingerprinted position.
        if (onEntry != null)
        {
            if (fs.Offset < len && !budget.Exhausted) ReadLines(src, f, fs, s, len, budget, onEntry, opt, r);
        }
        else fs.Offset = Math.Max(fs.Offset, fs.HashedTo);

        // 符合封存條件且指紋已到檔尾時，複驗後直接封存
        if (newest != null && !string.Equals(f.Name, newest.Name, StringComparison.OrdinalIgnoreCase)
            && now - f.LastWriteTimeUtc > opt.ArchiveAfter && fs.HashedTo == len && fs.Offset >= len
            && budget.Remaining >= len)
        {
            (bool ok, string at, string whole) = VerifyAllAndFingerprint(s, fs, len, budget, r);
            // A mismatch is reported, but the file is still archived with the newly computed
            // whole-file hash as its baseline, and its segments are dropped.
            if (!ok) r.Issues.Add(Issue(src, f.Name, f.FullName, WebLogIssueKind.Modified,
                "封存前複驗發現位置 " + at + " 的內容被修改"));
            fs.FinalHash = whole;
            fs.FinalLength = len;
            fs.ArchivedUtc = now;
            fs.LastVerifiedUtc = now;
            fs.Segments.Clear();
            r.FilesArchived++;
        }
    }

    /// <summary>
    /// Clears every fingerprint and archive mark and sets the read position, so the next round
    /// re-hashes from byte 0 while reading continues at the offset.
    /// </summary>
    private static void Rebaseline(WebLogFileState fs, long offset)
    {
        fs.Offset = offset;
        fs.HashedTo = 0;
        fs.Segments.Clear();
        fs.FinalHash = null;
        fs.FinalLength = 0;
        fs.ArchivedUtc = null;
        fs.LastVerifiedUtc = null;
    }

    /// <summary>延長最後一段、或建立新段，直到算到檔尾或預算用完；段會長到上限就轉身。</summary>
    private static void VerifyAndExtend(IisLogSource src, FileInfo f, WebLogFileState fs, FileStream stream,
        long len, WebLogBudget budget, WebLogOptions opt, WebLogRoundResult r)
    {
        WebLogSegment? last = fs.Segments.Count > 0 ? fs.Segments[^1] : null;
        if (last != null)
        {
            // A last segment that is already full is only re-hashed to confirm it; a shorter one
            // is also grown toward SegmentSize. With SegmentSize 100, a last segment of 200–250
            // and length 400, extendTo is 300 and the hash at 250 is compared with the stored one;
            // the segment becomes 200–300, and the loop adds 300–400.
            long extendTo = last.End - last.Start >= opt.SegmentSize ? last.End
                         : Math.Min(last.Start + opt.SegmentSize, len);
            // The whole range from the start of the segment is hashed again, so the budget must
            // cover all of it or the method stops for this round.
            if (budget.Remaining < extendTo - last.Start) return;
            (string h, string full) = HashWithCheckpoint(stream, last.Start, last.End, extendTo, budget, r);
            if (h != last.Hash)
            {
                r.Issues.Add(Issue(src, f.Name, f.FullName, WebLogIssueKind.Modified,
                    $"最近寫入的內容（位置 {last.Start:N0}～{last.End:N0}）與上次檢查時不同"));
                fs.Segments.Clear(); fs.HashedTo = 0; // 不動讀取位置，記錄內容由上層決定
                return;
            }
            if (extendTo > last.End) { last.End = extendTo; last.Hash = full; fs.HashedTo = extendTo; }
        }
        while (fs.HashedTo < len && !budget.Exhausted)
        {
            long start = fs.HashedTo;
            long end = Math.Min(start + opt.SegmentSize, len);
            // Each new segment must fit the remaining budget whole, so a partial segment is never
            // stored.
            if (budget.Remaining < end - start) return;
            fs.Segments.Add(new WebLogSegment { Start = start, End = end, Hash = HashRange(stream, start, end, budget, r) });
            fs.HashedTo = end;
        }
    }

    /// <summary>複驗全部（都是順序讀）並算出整檔指紋；回傳是否與分段指紋一致。</summary>
    private static (bool ok, string mismatchAt, string fileHash) VerifyAllAndFingerprint(FileStream stream,
        WebLogFileState fs, long len, WebLogBudget budget, WebLogRoundResult r)
    {
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        bool ok = true; string at = "";
        stream.Position = 0;
        var buf = new byte[64 * 1024];
        int seg = 0;
        using IncrementalHash? piece = fs.Segments.Count > 0
            ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
        long pos = 0;
        while (pos < len)
        {
            long take = len;
            // Reads stop at the End of each segment so its hash closes exactly on the boundary;
            // this depends on segments running back to back from byte 0, as VerifyAndExtend builds
            // them.
            if (piece != null && seg < fs.Segments.Count)
                take = Math.Min(take, fs.Segments[seg].End);
            int n = stream.Read(buf, 0, (int)Math.Min(buf.Length, take - pos));
            if (n <= 0) break;
            whole.AppendData(buf, 0, n);
            piece?.AppendData(buf, 0, n);
            pos += n;
            budget.Consume(n);
            r.BytesHashed += n;
            if (piece != null && seg < fs.Segments.Count && pos == fs.Segments[seg].End)
            {
                string h = Convert.ToHexString(piece.GetHashAndReset()).ToLowerInvariant();
                // Only the first mismatching range is reported, but reading continues so the
                // whole-file hash still covers everything read.
                if (ok && h != fs.Segments[seg].Hash) { ok = false; at = $"{fs.Segments[seg].Start:N0}～{fs.Segments[seg].End:N0}"; }
                seg++;
            }
        }
        return (ok, at, Convert.ToHexString(whole.GetHashAndReset()).ToLowerInvariant());
    }

    private static string HashRange(FileStream stream, long start, long end, WebLogBudget budget, WebLogRoundResult r)
        => HashWithCheckpoint(stream, start, end, end, budget, r).full;

    /// <summary>
    /// Hashes start to end in one pass and also returns the hash from start to checkpoint, taken
    /// without a reset. Reads never cross the checkpoint, so it is hit exactly. If checkpoint
    /// equals start, the checkpoint value is the hash of no data; if the file ends before the
    /// checkpoint, both results are the full hash of what was read.
    /// </summary>
    private static (string checkpoint, string full) HashWithCheckpoint(FileStream stream, long start,
        long checkpoint, long end, WebLogBudget budget, WebLogRoundResult r)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        stream.Position = start;
        var buf = new byte[64 * 1024];
        long pos = start;
        string? cp = checkpoint == start ? Convert.ToHexString(hasher.GetCurrentHash()).ToLowerInvariant() : null;
        while (pos < end)
        {
            long want = pos < checkpoint ? checkpoint : end;
            int n = stream.Read(buf, 0, (int)Math.Min(buf.Length, want - pos));
            if (n <= 0) break;
            hasher.AppendData(buf, 0, n);
            pos += n;
            budget.Consume(n);
            r.BytesHashed += n;
            if (cp == null && pos == checkpoint)
                cp = Convert.ToHexString(hasher.GetCurrentHash()).ToLowerInvariant();
        }
        string full = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
        return (cp ?? full, full);
    }

    private static void ReadLines(IisLogSource src, FileInfo f, WebLogFileState fs, FileStream stream,
        long len, WebLogBudget budget, Action<W3CEntry> onEntry, WebLogOptions opt, WebLogRoundResult r)
    {
        Encoding enc = EncodingFor(src, f.Name);
        // When reading starts mid-file with no known header, the last #Fields line before the
        // offset is looked up so columns map correctly. That search moves the stream, so the
        // position is set again below.
        if (fs.Fields.Length == 0 && fs.Offset > 0)
            fs.Fields = FindLastFieldsLine(stream, fs.Offset, enc) ?? "";
        W3CFieldMap map = W3CFieldMap.Parse(fs.Fields);
        if (fs.Fields.Length > 0) AddMissing(r, map);

        // One W3CEntry is reused for every line, so the callback gets the same instance each time
        // and must copy anything it keeps.
        var entry = new W3CEntry();
        stream.Position = fs.Offset;
        var buf = new byte[64 * 1024];
        var acc = new List<byte>(512);
        long pos = fs.Offset;       // 已讀到的位置
        long consumed = fs.Offset;  // 已交出（下次從這裡開始讀）的位置
        while (pos < len && !budget.Exhausted)
        {
            // Each read is capped by the buffer, the sampled length and the remaining budget, but
            // takes at least one byte, so a nearly spent budget still makes progress.
            int want = (int)Math.Min(buf.Length, Math.Min(len - pos, Math.Max(1, budget.Remaining)));
            int n = stream.Read(buf, 0, want);
            if (n <= 0) break;
            budget.Consume(n);
            r.BytesRead += n;
            long blockStart = pos;
            pos += n;
            int from = 0;
            for (int i = 0; i < n; i++)
            {
                if (buf[i] != 0x0A) continue;
                string line;
                if (acc.Count > 0)
                {
                    acc.AddRange(new ArraySegment<byte>(buf, from, i - from));
                    line = Decode(enc, acc.ToArray(), 0, acc.Count);
                    acc.Clear();
                }
                else line = Decode(enc, buf, from, i - from);
                // Only complete lines move consumed forward, so a partial last line, or bytes read
                // when the budget ran out mid-block, are read again from there next round.
                consumed = blockStart + i + 1;
                from = i + 1;
                // Blank and comment lines are counted too.
                r.LinesRead++;
                if (line.Length == 0) continue;
                if (line[0] == '#')
                {
                    // A new #Fields header replaces the column map for the lines that follow. It
                    // is also saved so later rounds that start mid-file can use it.
                    if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
                    {
                        fs.Fields = line;
                        map = W3CFieldMap.Parse(line);
                        AddMissing(r, map);
                    }
                    continue;
                }
                if (W3CLogParser.TryParse(line, map, entry)) { r.Entries++; onEntry(entry); }
                else r.ParseErrors++;
            }
            if (from < n) acc.AddRange(new ArraySegment<byte>(buf, from, n - from));
            if (acc.Count > opt.MaxLineBytes) // 這個檔疑似不是行格式，別無限吃記憶體
            {
                // The oversized partial line is dropped and skipped past, and counts as one parse
                // error.
                acc.Clear(); consumed = pos; r.ParseErrors++;
            }
        }
        fs.Offset = consumed;
    }

    private static void AddMissing(WebLogRoundResult r, W3CFieldMap map)
    {
        // Keeps MissingFields free of duplicates across all headers seen in the round.
        foreach (string m in map.Missing())
            if (!r.MissingFields.Contains(m)) r.MissingFields.Add(m);
    }

    private static string Decode(Encoding enc, byte[] b, int start, int count)
    {
        // Strips one trailing CR so CRLF and LF line ends decode the same way.
        if (count > 0 && b[start + count - 1] == 0x0D) count--;
        return count > 0 ? enc.GetString(b, start, count) : "";
    }

    /// <summary>從 before 往檔頭找最後一段開在行首、以 #Fields: 開頭的行（檔首一定在行首；每段從這裡讀起）。</summary>
    public static string? FindLastFieldsLine(FileStream stream, long before, Encoding enc)
    {
        const int chunk = 64 * 1024;
        // At most 16 MB before the starting point is scanned; a header further back is not found,
        // and null is returned.
        const long maxScan = 16L * 1024 * 1024;
        long scanned = 0;
        long end = before;
        var buf = new byte[chunk + FieldsTag.Length];
        while (end > 0 && scanned < maxScan)
        {
            long begin = Math.Max(0, end - chunk);
            // Each read takes the chunk plus the tag length, so a tag crossing into the next chunk
            // is still seen, but it never reads past before. With before at 100,000 the blocks are
            // 34,464–100,000 and then 0–34,472, overlapping by 8 bytes.
            int take = (int)Math.Min(end - begin + FieldsTag.Length, before - begin);
            stream.Position = begin;
            int len = ReadFully(stream, buf, take);
            for (int i = len - FieldsTag.Length; i >= 0; i--)
            {
                if (!Matches(buf, i)) continue;
                long abs = begin + i;
                // A match counts only at file start or right after an LF; when it sits at the
                // first byte of the buffer, the preceding byte is read from the stream.
                if (abs != 0 && !(i > 0 && buf[i - 1] == 0x0A) && !(i == 0 && PrevIsNewline(stream, abs))) continue;
                return ReadLineAt(stream, abs, enc);
            }
            scanned += end - begin;
            end = begin;
        }
        return null;
    }

    private static bool Matches(byte[] b, int i)
    {
        for (int k = 0; k < FieldsTag.Length; k++)
            if (b[i + k] != FieldsTag[k]) return false;
        return true;
    }

    private static bool PrevIsNewline(FileStream s, long abs)
    {
        s.Position = abs - 1;
        return s.ReadByte() == 0x0A;
    }

    private static string ReadLineAt(FileStream s, long abs, Encoding enc)
    {
        s.Position = abs;
        var acc = new List<byte>(512);
        int b;
        while ((b = s.ReadByte()) >= 0 && b != 0x0A && acc.Count < 8192) acc.Add((byte)b);
        var arr = acc.ToArray();
        return Decode(enc, arr, 0, arr.Length);
    }

    private static int ReadFully(Stream s, byte[] buf, int count)
    {
        int total = 0;
        while (total < count)
        {
            int n = s.Read(buf, total, count - total);
            if (n <= 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>從檔尾往回找最後 maxLines 行並讀出這些紀錄。</summary>
    public static long ReadTail(IisLogSource src, string path, int maxLines, Action<W3CEntry> onEntry, WebLogRoundResult r)
    {
        using FileStream s = OpenShared(path);
        long end = s.Length;
        Encoding enc = EncodingFor(src, Path.GetFileName(path));
        const int chunk = 64 * 1024;
        var buf = new byte[chunk];
        long pos = end;
        int found = 0;
        long start = 0;
        while (pos > 0)
        {
            long begin = Math.Max(0, pos - chunk);
            s.Position = begin;
            int len = ReadFully(s, buf, (int)(pos - begin));
            bool stop = false;
            for (int i = len - 1; i >= 0; i--)
            {
                // An LF in the last byte of the file ends the final line rather than starting one,
                // so it isn't counted. For lines a, b and c, each ending in LF, and maxLines 2,
                // the LFs at bytes 3 and 1 are counted and reading starts at byte 2, yielding b
                // and c.
                if (buf[i] != 0x0A || begin + i == end - 1) continue;
                // With fewer LFs, start stays 0 and the whole file is read; a maxLines of 0 or
                // less stops at the first counted LF, as 1 would.
                if (++found >= maxLines) { start = begin + i + 1; stop = true; break; }
            }
            if (stop) break;
            pos = begin;
        }
        // Starting at byte 0, the header line is read inline, so the backwards search is needed
        // only for later starts.
        string fields = start > 0 ? FindLastFieldsLine(s, start, enc) ?? "" : "";
        var st = new WebLogFileState { Name = Path.GetFileName(path), Offset = start, Fields = fields };
        // A throwaway state, an unlimited budget and default options mean nothing is saved. A
        // final line without an LF is not delivered, because ReadLines only emits terminated
        // lines.
        ReadLines(src, new FileInfo(path), st, s, end, WebLogBudget.Unlimited(), onEntry, new WebLogOptions(), r);
        // Returns the Entries total of the result, which includes any entries already counted in
        // r.
        return r.Entries;
    }

    /// <summary>
    /// Builds an issue tagged with the key and display name of the source.
    /// </summary>
    private static WebLogIntegrityIssue Issue(IisLogSource src, string name, string path, WebLogIssueKind kind, string detail)
        => new()
        {
            SourceKey = src.Key,
            SourceName = src.DisplayName,
            FileName = name,
            FilePath = path,
            Kind = kind,
            Detail = detail,
        };
}
