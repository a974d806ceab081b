/*
 * Reads the size and free space of the system drive and shows them in one progress bar and four
 * labels, or shows a warning dialog instead of updating them when the drive cannot be read. The
 * drive is taken from the first character of the system directory and checked against the list of
 * ready drives. Its byte counts are converted to gigabytes rounded to one decimal and written to
 * the controls. Any exception is reported in a dialog rather than passed to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZoneEye
{
    public class DiskSpaceChecker
    {
        /// <summary>
        /// Nothing is kept between calls; each call reads the drive afresh and overwrites the
        /// values in the controls passed in.
        /// </summary>
        public static void UpdateDiskSpace(ProgressBar progressBarDiskSpace, Label labelTotalSpace, Label labelUsedSpace, Label labelFreeSpace, Label labelUsedPercentage)
        {
            try
            {
                // 系統磁碟（Windows 為 C；Mono/Linux 沒有 SystemDirectory，用根目錄 /）
                string driveLetter = Environment.SystemDirectory == "" ? "/" : Environment.SystemDirectory.Substring(0, 1);

                // 檢查磁碟是否存在
                if (!DriveInfo.GetDrives().Any(d => d.Name.StartsWith(driveLetter) && d.IsReady))
                {
                    // The check matches by prefix, so a letter such as C matches a drive named
                    // C:\; returning here leaves every control showing its previous values.
                    MessageBox.Show("磁碟 " + driveLetter + ": 不存在或未準備就緒。", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                DriveInfo drive = new DriveInfo(driveLetter);
                if (!drive.IsReady)
                {
                    MessageBox.Show("磁碟 " + driveLetter + ": 尚未準備好，請確認磁碟是否存在。", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                long totalBytes = drive.TotalSize;
                long freeBytes = drive.TotalFreeSpace;
                // Used space is derived rather than read, for example 500 GB total with 120 GB
                // free gives 380 GB used.
                long usedBytes = totalBytes - freeBytes;

                // This is checked before the percentage division so that a zero total cannot put
                // NaN into the label.
                if (totalBytes == 0)
                {
                    MessageBox.Show("磁碟 " + driveLetter + ": 總空間為 0，請確認磁碟是否可用。", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 轉換為 GB
                double totalSpaceGB = Math.Round(totalBytes / (1024.0 * 1024.0 * 1024.0), 1);
                double usedSpaceGB = Math.Round(usedBytes / (1024.0 * 1024.0 * 1024.0), 1);
                double freeSpaceGB = Math.Round(freeBytes / (1024.0 * 1024.0 * 1024.0), 1);
                // For example, 380 GB used of 500 GB total gives 76.0.
                double usedPercentage = Math.Round((double)usedBytes / totalBytes * 100, 1);

                // 確保 ProgressBar 最大值不會超過 int 最大範圍
                if (totalSpaceGB > int.MaxValue)
                {
                    MessageBox.Show("磁碟空間過大，超出 ProgressBar 可顯示範圍。", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 更新 ProgressBar
                progressBarDiskSpace.Maximum = (int)totalSpaceGB;
                // The maximum is whole gigabytes truncated, so 476.9 GB becomes 476. Rounding can
                // push the used value to 476.6, which is above that maximum, so the value is
                // capped because ProgressBar throws on a value past its maximum.
                progressBarDiskSpace.Value = (int)Math.Min(usedSpaceGB, progressBarDiskSpace.Maximum);

                // The F1 format keeps one decimal even for whole numbers, so 500 shows as 500.0.
                labelTotalSpace.Text = $"總空間: {totalSpaceGB:F1} GB";
                labelUsedSpace.Text = $"已使用空間: {usedSpaceGB:F1} GB";
                labelFreeSpace.Text = $"剩餘空間: {freeSpaceGB:F1} GB";
                labelUsedPercentage.Text = $"已使用: {usedPercentage:F1}%";
            }
            catch (UnauthorizedAccessException)
            {
                // On any failure the controls keep their previous contents and the user only sees
                // the dialog.
                MessageBox.Show("無法存取磁碟資訊，請以管理員身份執行程式。", "權限錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (IOException ioEx)
            {
                MessageBox.Show("存取磁碟時發生錯誤: " + ioEx.Message, "磁碟錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("發生未知錯誤: " + ex.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
