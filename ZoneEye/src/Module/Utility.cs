/*
 * Static helpers for the desktop UI: Excel export of one or several DataTables via NPOI, and
 * wrappers over the shared EvnoRio.Utility for zipping, exclusion checks and backup copying. It
 * also covers moving single files, copying folders, restoring files from a zipped backup, login
 * checks with a grace period, and restarting two named Windows services. Most methods stand alone.
 * RestoreFile depends on UnZipDirectory and MainForm.BackupPath, and the login helpers share
 * LastLoginTime and ExpiredMin. The export, zip and login methods open dialogs and message boxes,
 * so they need the UI thread.
 */
using Dapper;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using EvnoRio;
using EvnoRio.Enum;

namespace ZoneEye.Module
{
    public static class Utility
    {
        /// <summary>
        /// Captured once when Utility's static fields are initialized, so a later change to
        /// EvnoRio.Utility.ConnectionString is not seen here.
        /// </summary>
        public static string ConnString = EvnoRio.Utility.ConnectionString;

        #region 公開方法

        public static string GenerateFileName()
        {
            // The name has one-second resolution, so two exports started within the same second
            // propose the same name.
            var dateTimeString = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            return $"Export_{dateTimeString}.xlsx"; // 只產生 xlsx 格式
        }

        /// <summary>
        /// Asks for a target file, builds a workbook in the chosen format and writes it: a header
        /// row of column names, then one row per DataRow. Cancelling the dialog does nothing, and
        /// any error while building or writing ends in a message box rather than an exception.
        /// </summary>
        public static void ExportDataToExcel(DataTable table)
        {
            var FileName = GenerateFileName();

            SaveFileDialog save = new SaveFileDialog();
            save.Title = "匯出Excel檔案";
            save.Filter = "Excel 工作簿(*.xlsx)|*.xlsx|Excel 97-2003 工作簿(*.xls)|*.xls";
            save.FilterIndex = 1;
            save.AddExtension = true;
            save.RestoreDirectory = true;
            save.FileName = FileName;
            if (save.ShowDialog() == DialogResult.OK)
            {
                string filePath = save.FileName; //獲得檔案路徑
                int rowcount, recordcount = 0;
                rowcount = table.Rows.Count;

                IWorkbook workbook;
                // The format follows the extension actually chosen: .xlsx gives XSSF, .xls gives
                // the older HSSF format, and any other extension returns without writing a file.
                string fileExt = Path.GetExtension(filePath).ToLower();
                if (fileExt == ".xlsx")
                { workbook = new XSSFWorkbook(); }
                else if (fileExt == ".xls")
                { workbook = new HSSFWorkbook(); }
                else
                { workbook = null; }
                if (workbook == null)
                { return; }
                // The sheet is named after the generated Export_ name, not any name the user typed
                // into the dialog.
                ISheet baseSheet = string.IsNullOrEmpty(FileName) ? workbook.CreateSheet("Sheet1") : workbook.CreateSheet(FileName);
                Stopwatch oTime = new Stopwatch();
                oTime.Start();
                try
                {
                    IRow rowHeader = baseSheet.CreateRow(0);
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        rowHeader.CreateCell(i).SetCellValue(table.Columns[i].ColumnName);
                    }

                    for (int i = 0; i < table.Rows.Count; i++)
                    {
                        IRow row = baseSheet.CreateRow(i + 1);
                        for (int j = 0; j < table.Columns.Count; j++)
                        {
                            // Every value is written as text via ToString, so numbers and dates
                            // lose their cell type, and DBNull becomes an empty string.
                            row.CreateCell(j).SetCellValue(table.Rows[i][j].ToString());
                        }
                        recordcount++;
                        // Pumps the message loop after each row so the window keeps repainting
                        // during long exports.
                        Application.DoEvents();
                    }
                    System.Windows.Forms.Application.DoEvents();

                    //整理好excel檔案之後，寫入並儲存至磁碟。
                    var ms = new MemoryStream();
                    // Because the whole workbook is serialized to memory first, the target file is
                    // created and truncated only after serialization succeeded.
                    workbook.Write(ms, true);      // 把整本活頁簿輸出到記憶體

                    // 再把記憶體位元組一次寫檔
                    byte[] bytes = ms.ToArray();
                    // FileMode.Create replaces an existing file of the same name; the dialog's
                    // overwrite prompt is the only confirmation.
                    using (var fs = new FileStream(
                               filePath,
                               FileMode.Create,
                               FileAccess.Write))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Flush();                 // 確保寫到磁碟
                        fs.Close();                 // 明確關閉
                    }
                    System.Windows.Forms.Application.DoEvents();
                    oTime.Reset();
                    oTime.Stop();
                    MessageBox.Show("匯出成功!");
                }
                catch (Exception ex)
                {
                    // Errors such as a locked target file, or more than 65,535 data rows for .xls,
                    // are shown and swallowed; callers cannot tell success from failure.
                    MessageBox.Show(ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                finally
                {
                    oTime.Reset();
                    oTime.Stop();
                }
            }
        }

        /// <summary>
        /// Works like the single-table version but writes one sheet per table, pairing
        /// SheetNames[k] with SheetDataTables[k].
        /// </summary>
        public static void ExportDataToExcel((List<string> SheetNames, List<DataTable> SheetDataTables) data)
        {
            // 確保輸入有效
            if (data.SheetNames.Count != data.SheetDataTables.Count)
            {
                // Checked before any dialog appears, so a mismatched pair throws to the caller
                // instead of reaching the message box.
                throw new ArgumentException();
            }

            var FileName = GenerateFileName();

            SaveFileDialog save = new SaveFileDialog();
            save.Title = "匯出Excel檔案";
            save.Filter = "Excel 工作簿(*.xlsx)|*.xlsx|Excel 97-2003 工作簿(*.xls)|*.xls";
            save.FilterIndex = 1;
            save.AddExtension = true;
            save.RestoreDirectory = true;
            save.FileName = FileName;

            if (save.ShowDialog() == DialogResult.OK)
            {
                string filePath = save.FileName; //獲得檔案路徑
                int rowcount = 0, recordcount = 0;
                rowcount = data.SheetDataTables.Sum(x => x.Rows.Count);

                IWorkbook workbook;
                string fileExt = Path.GetExtension(filePath).ToLower();
                if (fileExt == ".xlsx")
                { workbook = new XSSFWorkbook(); }
                else if (fileExt == ".xls")
                { workbook = new HSSFWorkbook(); }
                else
                { workbook = null; }
                if (workbook == null)
                { return; }

                Stopwatch oTime = new Stopwatch();
                oTime.Start();
                try
                {
                    for (int k = 0; k < data.SheetDataTables.Count; k++)
                    {
                        // 建立新的工作表
                        ISheet baseSheet = workbook.CreateSheet(data.SheetNames[k]);

                        // 寫入表頭
                        IRow rowHeader = baseSheet.CreateRow(0);
                        for (var c = 0; c < data.SheetDataTables[k].Columns.Count; c++)
                        {
                            rowHeader.CreateCell(c).SetCellValue(data.SheetDataTables[k].Columns[c].ColumnName);
                        }

                        // 寫入資料
                        for (int i = 0; i < data.SheetDataTables[k].Rows.Count; i++)
                        {
                            // Row 0 of each sheet holds the headers, so data row i goes to sheet
                            // row i + 1.
                            IRow row = baseSheet.CreateRow(i + 1);
                            for (int j = 0; j < data.SheetDataTables[k].Columns.Count; j++)
                            {
                                row.CreateCell(j).SetCellValue(data.SheetDataTables[k].Rows[i][j].ToString());
                            }
                            recordcount++;
                            Application.DoEvents();
                        }
                    }
                    System.Windows.Forms.Application.DoEvents();

                    //整理好excel檔案之後，寫入並儲存至磁碟。
                    var ms = new MemoryStream();
                    workbook.Write(ms, true);      // 把整本活頁簿輸出到記憶體

                    // 再把記憶體位元組一次寫檔
                    byte[] bytes = ms.ToArray();
                    using (var fs = new FileStream(
                               filePath,
                               FileMode.Create,
                               FileAccess.Write))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Flush();                 // 確保寫到磁碟
                        fs.Close();                 // 明確關閉
                    }
                    System.Windows.Forms.Application.DoEvents();
                    oTime.Reset();
                    oTime.Stop();
                    MessageBox.Show("匯出成功!");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                finally
                {
                    oTime.Reset();
                    oTime.Stop();
                }
            }
        }

        public static void ZipDirectory(string directory)
        {
            // A false result from the shared helper is turned into a warning box; no exception
            // reaches the caller.
            if (!new EvnoRio.Utility().ZipDirectory(directory, null, "GUI", EvnoRio.Enum.ActionType.BackupZip))
            {
                // 部分檔案被跳過 → 原始備份已保留；提示操作者以免誤以為已封存
                MessageBox.Show(
                    "備份壓縮不完整：部分檔案無法讀取而未進入壓縮檔，原備份資料夾已保留，詳見系統紀錄（ActionLog）。",
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        public static void UnZipDirectory(string TargetDirectory, string ExtractedDirectory)
        {
            // Arguments are (archive path, extraction folder), forwarded together with "GUI" and
            // ActionType.BackupUnzip.
            new EvnoRio.Utility().UnZipDirectory(TargetDirectory, ExtractedDirectory, null, "GUI", EvnoRio.Enum.ActionType.BackupUnzip);
        }

        /// <summary>
        /// Moves one file from under sourceRootPath to the same relative place under targetPath,
        /// creating folders as needed and replacing any existing file. sourceRootPath must be a
        /// leading part of sourcePath that ends in a separator. For example, root D:\Src\ with
        /// source D:\Src\a\b.txt gives a\b.txt, and so the target D:\Dst\a\b.txt.
        /// </summary>
        public static void Move(string sourceRootPath, string sourcePath, string targetPath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentNullException("sourcePath");
            }

            if (string.IsNullOrWhiteSpace(targetPath))
            {
                throw new ArgumentNullException("destinationPath");
            }

            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException(sourcePath);
            }

            try
            {
                var relativePath = sourcePath.Substring(sourceRootPath.Length);
                var resultDestination = Path.Combine(targetPath, relativePath);
                string fileName = Path.GetFileName(sourcePath);

                // The folder part is found by cutting the file name's length off the end, which
                // keeps the trailing separator; CreateDirectory does nothing if the folder already
                // exists.
                var directoryName = resultDestination.Substring(0, resultDestination.Length - fileName.Length);
                Directory.CreateDirectory(directoryName);

                // File.Move refuses an existing destination, so any file already there is deleted
                // first.
                if (File.Exists(resultDestination))
                {
                    File.Delete(resultDestination);
                }

                File.Move(sourcePath, resultDestination);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The destination folder is deleted entirely before copying, so anything in it that is not
        /// in the source is lost; each recursive call repeats this for its own subfolder.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive,
                                  List<string> exFiles, List<string> exFolders)
        {
            var dir = new DirectoryInfo(sourceDir);

            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            var destDir = new DirectoryInfo(destinationDir);
            if (destDir.Exists)
                Directory.Delete(destinationDir, true);

            //(Search for subdirectory & files in the StartDirectory Object)
            DirectoryInfo[] dirs = dir.GetDirectories();

            //(Create the directory path Destination directory if it does not exists) 
            Directory.CreateDirectory(destinationDir);

            foreach (FileInfo file in dir.GetFiles())
            {
                // Exclusions are exact, case-sensitive matches on full paths; for example,
                // D:\Site\a.txt in exFiles does not exclude d:\site\a.txt.
                if (!exFiles.Contains(file.FullName))
                {
                    string targetPath = Path.Combine(destinationDir, file.Name);
                    file.CopyTo(targetPath, true); // overwrite = true
                }
            }

            if (recursive)
            {
                // .git and .vs are skipped by bare name at every depth, in addition to the
                // full-path folder exclusions.
                string[] excludedFolders = { ".git", ".vs" };
                // dirs was listed before the destination was created, so a destination inside
                // sourceDir is not copied into itself at this level.
                foreach (var subDir in dirs)
                {
                    if (!excludedFolders.Contains(subDir.Name) && !exFolders.Contains(subDir.FullName))
                    {
                        string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                        CopyDirectory(subDir.FullName, newDestinationDir, true, exFiles, exFolders);
                    }
                }
            }
        }

        //檢查是否為要排除的檔案
        public static bool IsExcludedFile(ScanData scanData, string filePath)
        {
            return new EvnoRio.Utility().IsExcludedFile(scanData, filePath);
        }

        //建置備份目錄與產生雜湊結構檔案
        public static void CopyDirectoryAndGetStructure(string sourceDir, string targetDir, bool overwrite,
                                          ScanData scanData, ref StringBuilder folderStructure)
        {
            // The statistics from the WithStats version are discarded, so callers of this overload
            // learn of skipped items only through the log.
            CopyDirectoryAndGetStructureWithStats(sourceDir, targetDir, scanData, ref folderStructure);
        }

        /// <summary>
        /// 備份架構複製的統計版本。備份必須完整，因此任何來源檔/目錄/路徑過長
        /// 都會讓操作者知道（回傳 Skipped）並寫入 ActionLog（Note 帶具體原因），
        /// 不再像舊版那樣被靜默略過而產生缺檔的「可用」備份。
        /// </summary>
        public static EvnoRio.Utility.CopyStats CopyDirectoryAndGetStructureWithStats(string sourceDir, string targetDir,
                                          ScanData scanData, ref StringBuilder folderStructure)
        {
            // A null builder is replaced so the shared helper always gets one; the caller's
            // reference is set to it on success and on failure, so a structure partly built before
            // an exception still comes back.
            var outStructure = folderStructure ?? new StringBuilder();
            try
            {
                var stats = EvnoRio.Utility.CopyDirectoryAndGetStructure(sourceDir, targetDir, scanData, ref outStructure);
                folderStructure = outStructure;

                // 每個跳過項目逐筆寫 ActionLog（含具體原因），事後可追查缺了哪些檔案
                foreach (var skipped in stats.Skipped)
                {
                    // One warning per skipped entry, logged under FolderHashUpdate.
                    EvnoRio.Utility.LogWarning(EvnoRio.Enum.ActionType.FolderHashUpdate, skipped);
                }
                return stats;
            }
            catch (Exception ex)
            {
                folderStructure = outStructure;
                EvnoRio.Utility.WriteLog(EvnoRio.Enum.EventCode.HashBackupFail,
                    "【結構備份與雜湊結構產生失敗】：" + ex.Message);
                EvnoRio.Utility.WriteLogToTextFile("StructureHash", ex.ToString());
                // On failure the whole sourceDir is reported as a single skipped entry with the
                // exception type and message, so callers that check Skipped see the backup as
                // incomplete instead of receiving an exception.
                return new EvnoRio.Utility.CopyStats { Skipped = { $"{sourceDir}（{ex.GetType().Name}：{ex.Message}）" } };
            }
        }

        //還原檔案
        public static void RestoreFile(List<string> ErrList, string ProtectPath, string BackupFolder)
        {
            // 先解壓縮資料夾
            UnZipDirectory($"{MainForm.BackupPath}\\{BackupFolder}_Backup.zip", $"{MainForm.BackupPath}\\{BackupFolder}_Backup"); //(來源, 目標)

            // Each path has ProtectPath replaced by the extracted backup folder: ProtectPath
            // D:\Site, BackupFolder Site and file D:\Site\a\b.txt give
            // BackupPath\Site_Backup\a\b.txt. Replace is case-sensitive and replaces every
            // occurrence, and files missing from the backup are skipped without notice.
            foreach (var filePath in ErrList)
            {
                string bkFilePath = filePath.Replace(ProtectPath, $@"{MainForm.BackupPath}\{BackupFolder}_Backup");
                if (File.Exists(bkFilePath))
                {
                    File.Copy(bkFilePath, filePath, true); // 第三個參數 true 表示覆蓋現有檔案
                }
            }

            // 加一個延遲後執行刪除備份資料夾
            System.Threading.Thread.Sleep(10);  // 暫停10 毫秒

            // Only the extracted folder is removed, and the .zip stays. A failure to delete is
            // rethrown after the files have already been restored.
            if (Directory.Exists($@"{MainForm.BackupPath}\{BackupFolder}_Backup"))
            {
                try
                {
                    Directory.Delete($@"{MainForm.BackupPath}\{BackupFolder}_Backup", true);
                }
                catch (IOException ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The attribute check throws when path does not exist. A file starts from its folder, so
        /// C:\a\b\c.txt with upLevel 1 gives C:\a. Climbing past the root yields null, and a
        /// negative upLevel counts as 0.
        /// </summary>
        public static string GetUpLevelDirectory(string path, int upLevel)
        {
            // 檢查路徑是否是文件夾還是文件
            string currentPath = System.IO.File.GetAttributes(path).HasFlag(FileAttributes.Directory)
                ? path
                : Path.GetDirectoryName(path);

            // 確保 upLevel 不是負數
            upLevel = upLevel < 0 ? 0 : upLevel;

            for (int i = 0; i < upLevel; i++)
            {
                currentPath = Path.GetDirectoryName(currentPath);
            }

            return currentPath;
        }

        /// <summary>
        /// pwd_hash is always assigned: the stored password value that matched (the key that ChangePwd
        /// and ResetPassword update by), or empty when none matched.
        /// </summary>
        public static bool IsLoginSuccess(string password, out string pwd_hash)
        {
            pwd_hash = "";
            // A blank password is rejected before any database access, and pwd_hash stays empty.
            if (string.IsNullOrWhiteSpace(password)) return false;

            using (IDbConnection conn = EvnoRio.DataAccess.DatabaseFactory.CreateDatabaseProvider(EvnoRio.Utility.DatabaseType, Utility.ConnString).GetConnection())
            {
                conn.Open();
                // Every YDPwd value in Setting is fetched and checked in row order; the first one
                // VerifyPassword accepts is returned.
                string query = EvnoRio.Utility.DatabaseType == "MSSQL"
                    ? "SELECT YDPwd FROM [Setting]"
                    : "SELECT YDPwd FROM [Setting]";

                // Each stored value has its own salt, so the match is made here and not in the query.
                pwd_hash = conn.Query<string>(query).FirstOrDefault(stored => EvnoRio.Utility.VerifyPassword(password, stored)) ?? "";
                return pwd_hash != "";
            }
        }

        public static void UpdateTitleBar(MainForm form, string title)
        {
            // A null form is ignored.
            if (form != null)
                form.UpdateTitleBar(title);
        }

        /// <summary>
        /// Starts at DateTime.MinValue, so the first ShowLoginForm call always prompts; nothing in
        /// this class sets it.
        /// </summary>
        public static DateTime LastLoginTime { get; set; }

        public static readonly int ExpiredMin = 30;

        /// <summary>
        /// Returns the login dialog's result once ExpiredMin minutes have passed since
        /// LastLoginTime, otherwise DialogResult.None. Callers must treat None as still logged in,
        /// not as a cancel. For example, a last login 29 minutes ago shows no dialog, while one 30
        /// minutes ago does.
        /// </summary>
        public static DialogResult ShowLoginForm()
        {
            // 判斷距離上次登入是否已超過 ExpiredMin 分鐘
            if (DateTime.Now.Subtract(LastLoginTime).TotalMinutes >= Utility.ExpiredMin)
            {
                LoginForm loginForm = new LoginForm();
                return loginForm.ShowDialog();
            }
            else
            {
                // ExpiredMin 分鐘內已登入過，就不再重複要求登入
                return DialogResult.None;
            }
        }

        public static void RestartServices()
        {
            // Only services that are installed and not already stopped are restarted; a stopped
            // one stays stopped, and a missing one is ignored.
            string[] serviceNames = new string[] { "ZoneEye", "ZoneEyePeriod" };
            ServiceController[] services = ServiceController.GetServices();

            foreach (string serviceName in serviceNames)
            {
                // Names are matched case-insensitively against the single snapshot of installed
                // services taken above.
                if (services.Any(service => service.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase)))
                {
                    ServiceController serviceController = new ServiceController(serviceName);
                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        EvnoRio.Utility.RestartService(serviceName);
                    }
                }
            }
        }
        #endregion
    }
}
