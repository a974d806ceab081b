/*
 * Loads the disk-check entries from a repository during construction, so DiskInfos reflects
 * storage as it was at that moment. The parameterless constructor uses a new CheckDataRepository.
 */
using EvnoRio.Repositories;

namespace EvnoRio
{
    /// <summary>
    /// 磁碟查核所讀取的資料。
    /// </summary>
    public class CheckData
    {
        private readonly ICheckDataRepository _repository;
        public List<DiskInfo> DiskInfos = new List<DiskInfo>();

        /// <summary>
        /// 以注入的 repository 建立。
        /// </summary>
        /// <param name="repository"></param>
        public CheckData(ICheckDataRepository repository)
        {
            _repository = repository;
            // The initial empty list is replaced by whatever the repository returns.
            DiskInfos = _repository.GetDiskInfos();
        }

        /// <summary>
        /// 無參數建構子，使用預設 repository。
        /// </summary>
        public CheckData() : this(new CheckDataRepository())
        {
        }

        public class DiskInfo
        {
            public string? Subject { get; set; }
            public string? Label { get; set; }
            public double FireLine { get; set; }
        }
    }
}
