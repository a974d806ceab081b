-- Core tables of HashFile.db3 (SQLite) that no code creates; columns as the repositories' SQL uses them.
-- The build makes the template database from this file (build/TemplateData.targets).
CREATE TABLE Setting (
    Id INTEGER PRIMARY KEY,
    Host TEXT, ReceiveMail TEXT, PeriodTime INTEGER, BackupPath TEXT, IsolationPath TEXT, ProtectPath TEXT,
    NetAdapter TEXT, EventsCode TEXT, CpuThreshold INTEGER, MemoryThreshold INTEGER,
    DiskCheckPeriodTime INTEGER, WinCheckPeriodTime INTEGER, EventsCheckPeriodTime INTEGER, IISLogCheckPeriodTime INTEGER,
    YDPwd TEXT, DefaultYDPwd TEXT, License TEXT, ActCode TEXT, ProductSN TEXT,
    SettingsUpdatedAt DATETIME, AlertCooldownMinutes INTEGER, NetworkHighThresholdKBps INTEGER);

-- Factory-default password (README) as SHA-256 in YDPwd and DefaultYDPwd: the first login must replace it.
INSERT INTO Setting (Id, Host, ReceiveMail, PeriodTime, BackupPath, IsolationPath, ProtectPath, NetAdapter, EventsCode,
    CpuThreshold, MemoryThreshold, DiskCheckPeriodTime, WinCheckPeriodTime, EventsCheckPeriodTime, IISLogCheckPeriodTime,
    YDPwd, DefaultYDPwd, AlertCooldownMinutes, NetworkHighThresholdKBps)
VALUES (1, '', '', 1, '', '', '', '', '', 90, 90, 1, 30, 24, 24,
    'ca04ad421e32d5c15c9201d3c701c2edf0c4cee6da901787142350554635756b',
    'ca04ad421e32d5c15c9201d3c701c2edf0c4cee6da901787142350554635756b', 240, 10000);

CREATE TABLE MailServers (
    Id INTEGER PRIMARY KEY, SenderName TEXT, SenderMail TEXT, SMTPHost TEXT, Port TEXT,
    Account TEXT, Password TEXT, EnableSsl INTEGER);
INSERT INTO MailServers (Id, SenderName, SenderMail, SMTPHost, Port, Account, Password, EnableSsl)
VALUES (1, '', '', '', '25', '', '', 1);

CREATE TABLE FolderTable (Id INTEGER PRIMARY KEY, Folder TEXT, Path TEXT, Hash TEXT, CreateDate DATETIME, LastCheckDate DATETIME);
CREATE TABLE FileTable (Id INTEGER PRIMARY KEY, Folder TEXT, FilePath TEXT, FileName TEXT, Hash TEXT, CreateDate DATETIME);
-- ItemType 0 excluded folder, 1 excluded file, 2 global rule (EvnoRio.Enum.ExcludeItemType).
CREATE TABLE ExCludePath (Id INTEGER PRIMARY KEY, Folder TEXT, FilePath TEXT, ItemType INTEGER NOT NULL DEFAULT 0);
CREATE TABLE LogFolderTable (Id INTEGER PRIMARY KEY, Folder TEXT, Path TEXT, CreateDate DATETIME);
CREATE TABLE DiskTable (Id INTEGER PRIMARY KEY, Subject TEXT, Label TEXT, FireLine INTEGER);

CREATE TABLE SysLog (Id INTEGER PRIMARY KEY, Folder TEXT, FileCount INTEGER, MatchFail INTEGER, TimeCost REAL, LogType INTEGER, CreateDate DATETIME);
CREATE TABLE CompareLog (Id INTEGER PRIMARY KEY, Folder TEXT, FilePath TEXT, FileName TEXT, ErrType TEXT, LogType INTEGER, CreateDate DATETIME);
CREATE TABLE WindowsEventLog (Id INTEGER PRIMARY KEY, Source TEXT, EventNo INTEGER, Content TEXT, CreateDate DATETIME);
CREATE TABLE WindowsLog (Id INTEGER PRIMARY KEY, Subject TEXT, CPU REAL, Memory REAL, NetworkSent REAL, NetworkReceived REAL, CreateDate DATETIME);
CREATE TABLE DisksLog (Id INTEGER PRIMARY KEY, Subject TEXT, AvailableSpace INTEGER, Status INTEGER, CreateDate DATETIME);
CREATE TABLE EventLog (Id INTEGER PRIMARY KEY, No TEXT, Content TEXT, CreateDate DATETIME);
CREATE TABLE ChangePwdLog (Id INTEGER PRIMARY KEY, Account TEXT, Pwd TEXT, CreateDate DATETIME);
CREATE TABLE LogFileTable (Id INTEGER PRIMARY KEY, Folder TEXT, FilePath TEXT, FileName TEXT, LogDate DATETIME, Hash TEXT, CreateDate DATETIME);
CREATE TABLE ProtectedFiles (Id INTEGER PRIMARY KEY, Folder TEXT, FilePath TEXT, Hash TEXT);
CREATE TABLE IntegrityLog (Id INTEGER PRIMARY KEY, Folder TEXT, FilePath TEXT, Status TEXT, Timestamp DATETIME);

-- Also created on demand by EvnoRio's SyncSettingRepository (same text); ZoneEyeDataSync reads them before any creator runs.
CREATE TABLE IF NOT EXISTS SyncSetting (ApiUrl TEXT, ApiKey TEXT, IntervalMinutes INTEGER DEFAULT 5, BatchSize INTEGER DEFAULT 100);
CREATE TABLE IF NOT EXISTS RunServices (ServiceName TEXT, isEnabled INTEGER DEFAULT 0);
