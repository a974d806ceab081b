/*
 * Loads, through a ScanDataRepository, everything a scan needs at construction time: the protected
 * folder table, the file fingerprint table and the exclusion path list. Both constructors end by
 * calling LoadScanData, so these fields are filled before any caller reads them. The exclusion
 * Policy is built from ExFilePathList on its first read and cached.
 */
using System;
using System.Collections.Generic;
using System.Data;
using EvnoRio.DataAccess;
using EvnoRio.Repositories;

namespace EvnoRio
{
    public class ScanData
    {
        public DataTable ProtectTable;
        public DataTable FileTable;
        public List<ExFilePath> ExFilePathList;
        public List<string> GlobalEx { get; set; } = new();
        private string _lastMatchTime = "";
        private ExclusionPolicy _policy;

        /// <summary>套用「白名單優先」順序的排除政策（共用於掃描與即時監控）。</summary>
        public ExclusionPolicy Policy => _policy ??= ExclusionPolicy.From(ExFilePathList);

        private readonly ScanDataRepository _scanDataRepo;

        private string LastMatchTime
        {
            get => _lastMatchTime;
            set =>
                _lastMatchTime =
                    string.IsNullOrEmpty(value) ? value : "10";
        }

        /// <summary>
        /// The repository is injected here, and the data is read from it right away.
        /// </summary>
        public ScanData(ScanDataRepository scanDataRepo)
        {
            _scanDataRepo = scanDataRepo;
            LoadScanData();
        }

        /// <summary>
        /// 建構子
        /// </summary>
        /// <param name="ConnString"></param>
        public ScanData(string ConnString)
        {
            // 使用 IDatabaseProvider 和注入的 Repository（遵循 OCP 原則）
            var provider = DatabaseFactory.CreateDatabaseProvider(
                Utility.DatabaseType, 
                Utility.ConnectionString
            );
            _scanDataRepo = new ScanDataRepository(provider, Utility.DatabaseType);

            LoadScanData();
        }

        /// <summary>
        /// 從資料庫載入掃描所需資料（受保護目錄、檔案指紋、排除清單）。
        /// </summary>
        private void LoadScanData()
        {
            // A single repository call returns all three sets as a tuple, so the fields are
            // assigned together.
            var (protect, file, ex) = _scanDataRepo.GetScanData();
            ProtectTable = protect;
            FileTable = file;
            ExFilePathList = ex;
        }

        public class ExFilePath
        {
            public string Path { get; set; }
            public int Type { get; set; }
        }

        private class FileRecord
        {
            public string Folder { get; set; }
            public string FilePath { get; set; }
            public string Hash { get; set; }
        }
    }
}
