/*
 * Declares a repository contract whose only operation returns a list of disk information records.
 */
using EvnoRio;
using EvnoRio.Enum;
using Dapper;
using static EvnoRio.CheckData;

namespace EvnoRio.Repositories;

/// <summary>
/// 檢查資料倉庫，負責處理掃描結果與資料異動的相關業務操作。
/// </summary>
public interface ICheckDataRepository
{
    List<DiskInfo> GetDiskInfos();
}
