/*
 * Loads the stored application settings once, at construction, and exposes them as plain public
 * fields. The constructor builds a database provider from EvnoRio.Utility's database type and
 * connection string, wraps it in a SettingRepository, reads the single setting record and copies
 * its six values across.
 */
using EvnoRio;

namespace ZoneEye.Module
{
    class BasicInfo2
    {
        readonly Repositories.SettingRepository _settingRepo;
        public string ProtectPath = "";
        public string ReceiveMail = "";
        public string Host = "";
        public string BackupPath = "";
        /// <summary>隔離區路徑。</summary>
        public string IsolationPath = "";
        public int PeriodTime = 1;

        public BasicInfo2()
        {
            var _provider = EvnoRio.DataAccess.DatabaseFactory.CreateDatabaseProvider(
                EvnoRio.Utility.DatabaseType,
                EvnoRio.Utility.ConnectionString
            );
            _settingRepo = new Repositories.SettingRepository(_provider, EvnoRio.Utility.DatabaseType);

            // If GetSetting returns null, every field keeps its initializer: empty strings and a
            // PeriodTime of 1.
            var setting = _settingRepo.GetSetting();
            if (setting != null)
            {
                ProtectPath = setting.ProtectPath;
                ReceiveMail = setting.ReceiveMail;
                PeriodTime = setting.PeriodTime;
                Host = setting.Host;
                BackupPath = setting.BackupPath;
                IsolationPath = setting.IsolationPath;
            }



        }


    }
}
