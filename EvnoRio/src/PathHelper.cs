/*
 * Builds a fixed folder tree under the machine-wide application data folder (PrinoRen\ZoneEye).
 * Each getter creates its folder on demand through Ensure and returns the path.
 * EnsureDataFileExists and EnsureConfigFileExists seed missing files into the Data folder by
 * copying them from locations relative to the executable. Neither method overwrites an existing
 * file. Creation and copy failures are written to the console and Logger rather than thrown, so
 * callers always get control back.
 */
using System;
using System.IO;

namespace EvnoRio
{
    public static class PathHelper
    {
        // 固定的資料根目錄：C:\ProgramData\PrinoRen\ZoneEye
        private static readonly string BaseDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PrinoRen", "ZoneEye");

        /// <summary>
        /// 取得資料目錄 Data 的完整路徑；若不存在則自動建立。
        /// </summary>
        public static string GetDataPath()
        {
            return Ensure(Path.Combine(BaseDataPath, "Data"));
        }

        /// <summary>
        /// 取得備份目錄 BackupFolder 的完整路徑；若不存在則自動建立。
        /// </summary>
        public static string GetBackupPath()
        {
            return Ensure(Path.Combine(BaseDataPath, "BackupFolder"));
        }

        /// <summary>
        /// 取得隔離區目錄 IsoFolder 的完整路徑；若不存在則自動建立。
        /// </summary>
        public static string GetIsolatedPath()
        {
            return Ensure(Path.Combine(BaseDataPath, "IsoFolder"));
        }

        /// <summary>
        /// 取得記錄檔目錄 Logs 的完整路徑；若不存在則自動建立。
        /// </summary>
        public static string GetLogsPath()
        {
            return Ensure(Path.Combine(BaseDataPath, "Logs"));
        }

        /// <summary>
        /// 保證主要資料夾存在（啟動時可呼叫一次）
        /// </summary>
        public static void EnsureAllRequiredPathsExist()
        {
            // Each getter creates its folder as a side effect, so calling them is all that is
            // needed. The order does not matter, because CreateDirectory also creates the missing
            // PrinoRen and ZoneEye parents.
            GetDataPath();
            GetBackupPath();
            GetIsolatedPath();
            GetLogsPath();
        }

        /// <summary>
        /// 確保 Data 底下指定檔案存在；若不存在就從執行檔上一層的 {appRelativeSourceFolder} 複製過去。
        /// </summary>
        /// <param name="fileName">檔名，例如 "signature.dat"</param>
        /// <param name="appRelativeSourceFolder">
        /// 相對於「可執行檔的上一層」的來源資料夾。
        /// 例如："SomeDll\\64"
        /// </param>
        public static void EnsureDataFileExists(string fileName, string appRelativeSourceFolder)
        {
            string dataFolder = GetDataPath();
            string destFile = Path.Combine(dataFolder, fileName);

            // An existing file is never replaced, so a file already in Data keeps any local
            // changes.
            if (!File.Exists(destFile))
            {
                // 上一層資料夾
                string appRoot = AppDomain.CurrentDomain.BaseDirectory + "..\\";
                string srcFile = Path.Combine(appRoot, appRelativeSourceFolder, fileName);

                // This ErrLog entry is written whenever the destination is missing, before it is
                // known whether the source exists.
                Logger.ErrLog($"appPath:{appRoot}  srcFile:{srcFile} appRelativeSourceFolder:{appRelativeSourceFolder}", "");
                if (File.Exists(srcFile))
                {
                    try
                    {
                        // Copy without overwrite throws if the destination appears in the
                        // meantime. That error and any other I/O error only reach the console, so
                        // callers cannot tell success from failure.
                        File.Copy(srcFile, destFile);
                        Console.WriteLine("已複製資料檔：" + fileName + " 至 " + dataFolder);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("複製資料檔失敗：" + fileName + "，錯誤：" + ex.Message);
                    }
                }
                else
                {
                    Console.WriteLine("找不到原始檔：" + srcFile);
                }
            }
        }

        /// <summary>
        /// 確保設定檔存在；若不存在就從自己的 Data 資料複製
        /// </summary>
        public static void EnsureConfigFileExists(string defaultFileName = "config.ini")
        {
            string configPath = GetConfigPath();

            if (!File.Exists(configPath))
            {
                // Unlike data files, the default config comes from the Data folder beside the
                // executable, not one level up. It is always saved as config.ini whatever
                // defaultFileName is, so "default.ini" would be copied to ZoneEye\Data\config.ini.
                // A missing source is ignored without any message.
                string configPathFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data" , defaultFileName);

                if (File.Exists(configPathFolder))
                {
                    try
                    {
                        File.Copy(configPathFolder, configPath);
                        Console.WriteLine("已複製預設設定檔：" + defaultFileName + " 至 " + configPath);
                        Logger.Log("已複製預設設定檔：" + defaultFileName + " 至 " + configPath);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("複製設定檔失敗：" + defaultFileName + "，錯誤：" + ex.Message);
                        Logger.ErrLog("複製設定檔失敗：" + defaultFileName + "，錯誤：" + ex.Message, "");
                    }
                }
            }
        }

        public static string GetConfigPath()
        {
            return Path.Combine(GetDataPath(), "config.ini");
        }

        /// <summary>
        /// 建立目錄（若不存在）
        /// </summary>
        private static string Ensure(string path)
        {
            // Failures are logged and swallowed, and the path is returned anyway, so a caller may
            // receive a folder that does not exist.
            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                Console.WriteLine("建立資料夾失敗：" + path + "，錯誤：" + ex.Message);
                Logger.ErrLog("建立資料夾失敗：" + path + "，錯誤：" + ex.Message, "");
            }
            return path;
        }
    }
}
