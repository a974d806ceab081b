/*
 * Login window that checks the entered password, forces a password change when it is the factory
 * default, and reports success to its caller through DialogResult. The parameterless constructor
 * prepares the required folders and data files. The other constructor chains to it and records
 * whether a cancel should exit the application and whether a loading window should follow a
 * successful login. On success the handler stamps the last login time, sets DialogResult.OK and
 * may open that loading window, which the caller reaches through GetLoadingForm. Closing with
 * Cancel either exits the application or closes the open main form.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvnoRio;
using EvnoRio.DataAccess;
using EvnoRio.Enum;
using ZoneEye.Module;
using ZoneEye.Module.Repositories;

namespace ZoneEye {
    /// <summary>
    /// 登入
    /// </summary>
    public partial class LoginForm : Form {
        /// <summary>
        /// Stays null unless a login succeeds with the loading option on; it is set only in
        /// btnLogin_Click.
        /// </summary>
        private LoadingForm _loadingForm;
        private bool _isExitWhileCancel;
        private bool _isShowLoading;

        //無參數，給Designer.cs使用
        public LoginForm() {
            this.InitializeComponent();
            this.CenterToScreen();

            //確保所有必要的目錄和檔案存在
            PathHelper.EnsureAllRequiredPathsExist();

            //確保數據檔案存在
            PathHelper.EnsureDataFileExists("HashFile.db3", "Data");
            // config.ini is passed through both helpers: the data-file check here, then the
            // config-file check.
            PathHelper.EnsureDataFileExists("config.ini", "Data");
            PathHelper.EnsureConfigFileExists("config.ini");
        }

        /// <summary>
        /// 建構子
        /// </summary>
        /// <param name="IsExitWhileCancel">是否退回按鈕按下導致關閉應用程式</param>
        /// <param name="IsShowLoading">登入成功後是否顯示處理中畫面</param>
        public LoginForm(bool IsExitWhileCancel = false, bool IsShowLoading=false) : this()
        {
            _isExitWhileCancel = IsExitWhileCancel;
            _isShowLoading = IsShowLoading;
        }

        /// <summary>
        /// Returns null when IsShowLoading was false or no login has succeeded yet.
        /// </summary>
        public LoadingForm GetLoadingForm() {
            return _loadingForm;
        }

        /// <summary>
        /// 登入按扭
        /// </summary>
        private void btnLogin_Click(object sender, EventArgs e) {
            //密碼為空則離開
            if (string.IsNullOrWhiteSpace(txbPwd.Text)) {
                // Blank or whitespace-only input is ignored with no log entry or message.
                return;
            }

            try {
                // Filled with the stored value that the entered password matched; the factory-default
                // test takes the SHA-256 of the entered password.
                string pwdHash = null; //驗證成功後的密碼儲存值

                if (ZoneEye.Module.Utility.IsLoginSuccess(txbPwd.Text, out pwdHash))
                {
                    // Not awaited, so the login continues without waiting for the write; the
                    // failure paths below use the synchronous WriteLog.
                    EvnoRio.Utility.WriteLogAsync(EventCode.LoginSuccess, "【登入成功】");

                    // 首次登入強制設定密碼：載入密碼為出廠預設密碼時，先導向設定密碼頁。
                    var settingRepo = new SettingRepository(DatabaseFactory.CreateDatabaseProvider(EvnoRio.Utility.DatabaseType, EvnoRio.Utility.ConnectionString), EvnoRio.Utility.DatabaseType);
                    // A new repository built from the shared database settings is passed to
                    // FirstPasswordForm, which saves the new password through it.
                    if (settingRepo.IsFactoryDefaultPassword(EvnoRio.Utility.HashDataWithSHA256(txbPwd.Text)))
                    {
                        using (var firstPwdForm = new FirstPasswordForm(settingRepo, pwdHash))
                        {
                            // Any result other than OK, including closing the dialog, leaves the
                            // user on this form, although the success log entry has already been
                            // written.
                            if (firstPwdForm.ShowDialog(this) != DialogResult.OK)
                            {
                                // 未完成設定密碼，留在登入畫面。
                                txbPwd.Text = string.Empty;
                                return;
                            }
                        }
                    }

                    // Reached only after a normal login or a completed password change.
                    ZoneEye.Module.Utility.LastLoginTime = DateTime.Now;

                    // When this form is shown modally, setting OK closes it and returns OK to the
                    // caller, and FormClosed then skips its cancel branch.
                    DialogResult = DialogResult.OK;

                    if (_isShowLoading) {
                        // The loading form is created on the UI thread and shown modelessly, so
                        // GetLoadingForm returns it right after login and the caller can close or
                        // update it from the same thread.
                        _loadingForm = new LoadingForm();
                        _loadingForm.Show();
                    }
                } else {
                    EvnoRio.Utility.WriteLog(EventCode.LoginFailPassword, "【登入失敗】");
                    MessageBox.Show("登入失敗：密碼錯誤!");
                    // Clearing the field lets the user retry at once.
                    txbPwd.Text = string.Empty;
                }
            }
            catch (Exception)
            {
                // Any exception, including one from the repository or the password dialog, is
                // logged as a non-password failure, and the entered text is kept.
                EvnoRio.Utility.WriteLog(EventCode.LoginFailOther, "【登入失敗】");
                MessageBox.Show("登入失敗：發生意外錯誤，請與軟體廠商聯繫!");
            }
        }

        /// <summary>
        /// 畫面關閉事件
        /// </summary>
        private void LoginForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // When shown modally, closing with the title-bar button yields Cancel, so this branch
            // runs whenever the form closes without a successful login.
            if (DialogResult == DialogResult.Cancel)
            {
                //應用程式因為此而關閉時
                if (_isExitWhileCancel)
                {
                    // 關閉應用程式
                    Application.Exit();
                    return;
                }

                // 關閉主畫面應用程式
                var mForm = Application.OpenForms["MainForm"] as MainForm;
                // Looks the form up by its Name "MainForm" and does nothing when none is open or
                // it is not a MainForm.
                mForm?.Close();
            }
        }

        /// <summary>
        /// Subscribed to Load in InitializeComponent; the handler has no body.
        /// </summary>
        private void LoginForm_Load(object sender, EventArgs e)
        {
        }
    }
}
