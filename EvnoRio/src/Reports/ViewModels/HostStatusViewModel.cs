/*
 * View models for a host status report section. They hold summary averages and peaks with their
 * time text, chart labels and series already serialized to JSON strings, and detail rows.
 */
using EvnoRio.Models;

namespace EvnoRio.Reports.ViewModels;

public class HostStatusViewModel
{
    public bool HasData { get; set; }
    public double AvgCpu { get; set; }
    public double MaxCpu { get; set; }
    public string MaxCpuAtText { get; set; } = "";
    public double AvgMemory { get; set; }
    public double MaxMemory { get; set; }
    public string MaxMemoryAtText { get; set; } = "";
    public double AvgNetworkSent { get; set; }
    public double AvgNetworkReceived { get; set; }

    public List<string> TrendLabels { get; set; } = new();
    /// <summary>
    /// Each series string defaults to "[]", a valid empty JSON array, so an unfilled model still
    /// yields parseable chart input.
    /// </summary>
    public string TrendLabelsJson { get; set; } = "[]";
    public string CpuSeriesJson { get; set; } = "[]";
    public string MemorySeriesJson { get; set; } = "[]";
    public string SentSeriesJson { get; set; } = "[]";
    public string ReceivedSeriesJson { get; set; } = "[]";

    public List<HostDetailRow> Rows { get; set; } = new();
}

public class HostDetailRow
{
    public int Seq { get; set; }
    public string CreateDateText { get; set; } = "";
    public double Cpu { get; set; }
    public double Memory { get; set; }
    public double Sent { get; set; }
    public double Received { get; set; }
}
