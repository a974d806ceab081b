using System;

namespace EvnoRio
{
    /// <summary>
    /// 授權資訊類別
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// 授權是否有效
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// 有效期限
        /// </summary>
        public DateTime ExpireDate { get; set; }

        /// <summary>
        /// 是否為永久授權
        /// </summary>
        public bool IsPerpetual { get; set; }

        /// <summary>
        /// 序號
        /// </summary>
        public string ProductSN { get; set; } = "";

        /// <summary>
        /// 錯誤訊息（驗證失敗時）
        /// </summary>
        public string ErrorMessage { get; set; } = "";

        /// <summary>
        /// 授權版本號
        /// </summary>
        public int MajorVersion { get; set; }

        /// <summary>
        /// 是否需重新開證（程式版本大於授權版本）
        /// </summary>
        public bool NeedsReissue { get; set; }

        /// <summary>
        /// 是否已過期
        /// </summary>
        public bool IsExpired { get; set; }

        /// <summary>
        /// 版本不符且不在寬限期內
        /// </summary>
        public bool IsMajorVersionNotAllowed { get; set; }
    }
}
