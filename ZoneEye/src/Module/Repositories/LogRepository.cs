using System;
using System.Collections.Generic;
using System.Data;
using Dapper;

namespace ZoneEye.Module.Repositories
{
    /// <summary>
    /// Read and cleanup queries for the monitor's logs. Rows whose Folder contains W3SVC are
    /// web-server logs and all other SysLog and CompareLog rows are site logs, so every query on
    /// these two tables must keep that split.
    /// </summary>
    public class LogRepository
    {
        private readonly EvnoRio.DataAccess.IDatabaseProvider _dbProvider;
        private readonly string _databaseType;

        public LogRepository(EvnoRio.DataAccess.IDatabaseProvider dbProvider, string databaseType)
        {
            _dbProvider = dbProvider;
            _databaseType = databaseType;
        }

        public IEnumerable<SysLog> GetSysLogs()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                // SQL Server caps the rows with TOP and the local database with LIMIT; in both
                // cases the result is the newest 50 rows.
                string strSQL = _databaseType == "MSSQL" ? "SELECT top 50 * FROM SysLog WHERE Folder NOT LIKE '%W3SVC%' ORDER BY CreateDate DESC" : "SELECT * FROM SysLog WHERE Folder NOT LIKE '%W3SVC%' ORDER BY CreateDate DESC LIMIT 50";
                return db.Query<SysLog>(strSQL);
            }
        }

        public IEnumerable<SysLog> GetIISLogs()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? "SELECT top 50 * FROM SysLog WHERE Folder LIKE '%W3SVC%' ORDER BY CreateDate DESC" : "SELECT * FROM SysLog WHERE Folder LIKE '%W3SVC%' ORDER BY CreateDate DESC LIMIT 50";
                return db.Query<SysLog>(strSQL);
            }
        }

        public IEnumerable<WindowsEventLog> GetWindowsEventLogs()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? "SELECT TOP 200 * FROM WindowsEventLog ORDER BY CreateDate DESC" : "SELECT * FROM WindowsEventLog ORDER BY CreateDate DESC LIMIT 200";

                return db.Query<WindowsEventLog>(strSQL);
            }
        }

        public IEnumerable<DisksLog> GetDisksLogs()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? "SELECT top 200 * FROM DisksLog ORDER BY CreateDate DESC" : "SELECT * FROM DisksLog ORDER BY CreateDate DESC LIMIT 200";

                return db.Query<DisksLog>(strSQL);
            }
        }

        public IEnumerable<WindowsLog> GetWindowsLogs()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? "SELECT top 200 * FROM WindowsLog ORDER BY CreateDate DESC" : "SELECT * FROM WindowsLog ORDER BY CreateDate DESC LIMIT 200";

                return db.Query<WindowsLog>(strSQL);
            }
        }

        /// <summary>
        /// selectedIndex 0 selects site rows; any other value selects web-server rows.
        /// </summary>
        public IEnumerable<CompareLog> GetCompareLogs(int selectedIndex)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL;
                if (selectedIndex == 0)
                {
                    strSQL = _databaseType == "MSSQL" ? "SELECT top 50 * FROM CompareLog WHERE Folder NOT LIKE '%W3SVC%' ORDER BY CreateDate DESC" : "SELECT * FROM CompareLog WHERE Folder NOT LIKE '%W3SVC%' ORDER BY CreateDate DESC LIMIT 50";
                }
                else
                {
                    strSQL = _databaseType == "MSSQL" ? "SELECT top 50 * FROM CompareLog WHERE Folder LIKE '%W3SVC%' ORDER BY CreateDate DESC" : "SELECT * FROM CompareLog WHERE Folder LIKE '%W3SVC%' ORDER BY CreateDate DESC LIMIT 50";
                }
                return db.Query<CompareLog>(strSQL);
            }
        }

        public IEnumerable<CompareLog> GetRealCompareLogs()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                // Returns only today's rows (local day, as CreateDate is stored in local time).
                string strSQL = _databaseType == "MSSQL" ? "SELECT * FROM CompareLog WHERE CAST(CreateDate AS DATE) = CAST(GETDATE() AS DATE) ORDER BY CreateDate DESC" : "SELECT * FROM CompareLog WHERE date(CreateDate) = date('now', 'localtime') ORDER BY CreateDate DESC";
                return db.Query<CompareLog>(strSQL);
            }
        }

        public IEnumerable<SysLog> GetAllSysLogs(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                // The range includes startDate and excludes endDate. A null bound drops that side
                // of the filter, so with both null every site row comes back, with no row limit.
                string strSQL = _databaseType == "MSSQL" ? @"SELECT *
                        FROM SysLog
                        WHERE  Folder NOT LIKE '%W3SVC%' AND (
                            (CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC" : @"SELECT *
                        FROM SysLog
                        WHERE  Folder NOT LIKE '%W3SVC%' AND (
                            (CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC";
                return db.Query<SysLog>(strSQL, param);
            }
        }

        public IEnumerable<SysLog> GetAllIISLogs(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                // Same half-open range as the site query, applied to the web-server rows.
                string strSQL = _databaseType == "MSSQL" ? @"SELECT *
                        FROM SysLog
                        WHERE Folder LIKE '%W3SVC%' AND
                            ((CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC" : @"SELECT *
                        FROM SysLog
                        WHERE Folder LIKE '%W3SVC%' AND
                            ((CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC";
                return db.Query<SysLog>(strSQL, param);
            }
        }

        public IEnumerable<WindowsEventLog> GetAllWindowsEventLogs(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? @"SELECT *
            FROM WindowsEventLog
            WHERE ((CreateDate >= @startDate OR @startDate IS NULL)
                   AND
                   (CreateDate < @endDate OR @endDate IS NULL))
            ORDER BY CreateDate DESC" : @"SELECT *
            FROM WindowsEventLog
            WHERE ((CreateDate >= @startDate OR @startDate IS NULL)
                   AND
                   (CreateDate < @endDate OR @endDate IS NULL))
            ORDER BY CreateDate DESC";
                return db.Query<WindowsEventLog>(strSQL, param);
            }
        }

        public IEnumerable<CompareLog> GetAllCompareLogs(DynamicParameters param, int selectedIndex)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL;
                if (selectedIndex == 0)
                {
                    strSQL = _databaseType == "MSSQL" ? @"SELECT * FROM CompareLog WHERE Folder NOT LIKE '%W3SVC%' AND ((CreateDate >= @startDate OR @startDate IS NULL) AND (CreateDate < @endDate OR @endDate IS NULL))
                                ORDER BY CreateDate DESC" : @"SELECT * FROM CompareLog WHERE Folder NOT LIKE '%W3SVC%' AND ((CreateDate >= @startDate OR @startDate IS NULL) AND (CreateDate < @endDate OR @endDate IS NULL))
                                ORDER BY CreateDate DESC";
                }
                else
                {
                    strSQL = _databaseType == "MSSQL" ? @"SELECT * FROM CompareLog WHERE Folder LIKE '%W3SVC%' AND ((CreateDate >= @startDate OR @startDate IS NULL) AND (CreateDate < @endDate OR @endDate IS NULL))
                                ORDER BY CreateDate DESC" : @"SELECT * FROM CompareLog WHERE Folder LIKE '%W3SVC%' AND ((CreateDate >= @startDate OR @startDate IS NULL) AND (CreateDate < @endDate OR @endDate IS NULL))
                                ORDER BY CreateDate DESC";
                }

                return db.Query<CompareLog>(strSQL, param);
            }
        }

        public IEnumerable<DisksLog> GetAllDisksLogs(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? @"SELECT *
                        FROM DisksLog
                        WHERE (
                            (CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC" : @"SELECT *
                        FROM DisksLog
                        WHERE (
                            (CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC";
                return db.Query<DisksLog>(strSQL, param);
            }
        }

        public IEnumerable<WindowsLog> GetAllWindowsLogs(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? @"SELECT *
                        FROM WindowsLog
                        WHERE (
                            (CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC" : @"SELECT *
                        FROM WindowsLog
                        WHERE (
                            (CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC";
                return db.Query<WindowsLog>(strSQL, param);
            }
        }

        public void LogDelete(DynamicParameters param, System.Windows.Forms.CheckedListBox.CheckedItemCollection checkedItems)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = "";

                foreach (var checkedItem in checkedItems)
                {
                    switch (checkedItem.ToString())
                    {
                        case "站台防護紀錄":
                            strSQL += _databaseType == "MSSQL" ? "DELETE FROM SysLog WHERE Folder NOT LIKE '%W3SVC%' AND CreateDate <= @SelectDT;" : "DELETE FROM SysLog WHERE Folder NOT LIKE '%W3SVC%' AND CreateDate <= @SelectDT;"; break;
                        case "IISLog防護紀錄":
                            strSQL += _databaseType == "MSSQL" ? "DELETE FROM SysLog WHERE Folder LIKE '%W3SVC%' AND CreateDate <= @SelectDT;" : "DELETE FROM SysLog WHERE Folder LIKE '%W3SVC%' AND CreateDate <= @SelectDT;"; break;
                        case "磁碟空間紀錄":
                            strSQL += _databaseType == "MSSQL" ? "DELETE FROM DisksLog WHERE CreateDate <= @SelectDT;" : "DELETE FROM DisksLog WHERE CreateDate <= @SelectDT;"; break;
                        case "主機狀態紀錄":
                            strSQL += _databaseType == "MSSQL" ? "DELETE FROM WindowsLog WHERE CreateDate <= @SelectDT;" : "DELETE FROM WindowsLog WHERE CreateDate <= @SelectDT;"; break;
                        case "錯誤Log紀錄":
                            strSQL += _databaseType == "MSSQL" ? "DELETE FROM CompareLog WHERE CreateDate <= @SelectDT;" : "DELETE FROM CompareLog WHERE CreateDate <= @SelectDT;"; break;
                        case "密碼變更紀錄":
                            strSQL += _databaseType == "MSSQL" ? "DELETE FROM ChangePwdLog WHERE CreateDate <= @SelectDT;" : "DELETE FROM ChangePwdLog WHERE CreateDate <= @SelectDT;"; break;
                        case "資料庫關鍵字檢查紀錄":
                            // The keyword log tables are created first so that the deletes cannot
                            // fail on a database where those tables do not exist yet.
                            new EvnoRio.Repositories.DbKeywordLogRepository(_dbProvider, _databaseType).EnsureTablesExists();
                            strSQL += "DELETE FROM DbKeywordLog WHERE CreateDate <= @SelectDT;";
                            // Check runs are aged by StartTime rather than CreateDate.
                            strSQL += "DELETE FROM DbKeywordCheckRun WHERE StartTime <= @SelectDT;";
                            break;
                        case "網站紀錄":
                            new EvnoRio.Repositories.WebLogRepository(_dbProvider, _databaseType).EnsureTables();
                            strSQL += "DELETE FROM WebAccessLog WHERE CreateDate <= @SelectDT;";
                            strSQL += "DELETE FROM WebLogCheckRun WHERE StartTime <= @SelectDT;";
                            // Only confirmed integrity alerts are deleted; alerts in any other
                            // status are kept regardless of age.
                            strSQL += "DELETE FROM WebLogIntegrityAlert WHERE Status = 'Confirmed' AND DetectedAt <= @SelectDT;";
                            break;
                        default:
                            break;
                    }
                }

                // If nothing recognized is checked, the batch is an empty string and is still sent
                // to the database.
                db.Execute(strSQL, param);
            }
        }

        public IEnumerable<ChangePwdLog> GetAllChangePwdLogs(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? @"SELECT *
                        FROM ChangePwdLog
                        WHERE (
                            (CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC" : @"SELECT *
                        FROM ChangePwdLog
                        WHERE (
                            (CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC";

                return db.Query<ChangePwdLog>(strSQL, param);
            }
        }

        public IEnumerable<EventLog> GetAllEventLogs(DynamicParameters param)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? @"SELECT *
                        FROM EventLog
                        WHERE (
                            (CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC" : @"SELECT *
                        FROM EventLog
                        WHERE (
                            (CreateDate >= @startDate OR @startDate IS NULL)
                            AND
                            (CreateDate < @endDate OR @endDate IS NULL))
                        ORDER BY CreateDate DESC";

                return db.Query<EventLog>(strSQL, param);
            }
        }

        public void CompareLogAdd(DynamicParameters parameters)
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? "INSERT INTO CompareLog(Folder,FilePath,FileName,ErrType,CreateDate,LogType) VALUES(@Folder,@FilePath,@FileName,@ErrType,@CreateDate,@LogType)" : "INSERT INTO CompareLog(Folder,FilePath,FileName,ErrType,CreateDate,LogType) VALUES(@Folder,@FilePath,@FileName,@ErrType,@CreateDate,@LogType)";
                db.Execute(strSQL, parameters);
            }
        }

        /// <summary>
        /// Despite the name, this reads EventLog rows whose No is 3000 or 3001, and maps only
        /// CreateDate into a SysLog. It returns null when no such row exists.
        /// </summary>
        public SysLog GetLastSysLogs()
        {
            using (IDbConnection db = _dbProvider.GetConnection())
            {
                string strSQL = _databaseType == "MSSQL" ? "SELECT TOP 1 CreateDate FROM EventLog WHERE No IN ('3000','3001') ORDER BY CreateDate DESC" : "SELECT CreateDate FROM EventLog WHERE No IN ('3000','3001') ORDER BY CreateDate DESC LIMIT 1";
                return db.QueryFirstOrDefault<SysLog>(strSQL);
            }
        }

        public class SysLog
        {
            public string Folder { get; set; }
            public DateTime CreateDate { get; set; }
            public int? FileCount { get; set; }
            public int? MatchFail { get; set; }

        }

        public class WindowsEventLog
        {
            public string Source { get; set; }
            public string EventNo { get; set; }
            public string Content { get; set; }
            public DateTime CreateDate { get; set; }
        }
        public class DisksLog
        {
            public string Subject { get; set; }
            public DateTime CreateDate { get; set; }
            public string AvailableSpace { get; set; }
            public bool Status { get; set; }
        }

        public class WindowsLog
        {
            public double CPU { get; set; }
            public double Memory { get; set; }
            public double NetworkSent { get; set; }
            public double NetworkReceived { get; set; }
            public DateTime CreateDate { get; set; }
        }

        public class CompareLog
        {
            public string Folder { get; set; }
            public string FileName { get; set; }
            public string FilePath { get; set; }
            public DateTime CreateDate { get; set; }
        }

        public class ChangePwdLog
        {
            public string Account { get; set; }
            public string Pwd { get; set; }
            public DateTime CreateDate { get; set; }
        }

        public class EventLog
        {
            public string No { get; set; }
            public string Content { get; set; }
            public DateTime CreateDate { get; set; }
        }
    }
}
