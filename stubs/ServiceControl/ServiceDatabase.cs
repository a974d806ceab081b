// Stands in for the Windows service control manager's database of installed services: one tab-separated line per
// service (name, status, start mode, binPath) in the file named by SERVICECONTROL_STATE, else
// <CommonApplicationData>/ServiceControl/services.tsv. Shared by ServiceController and the sc.exe stand-in.
using System.IO;
using System.ServiceProcess;
using System.Text;

namespace ServiceControl;

public sealed class ServiceEntry
{
    public string Name { get; set; }
    public ServiceControllerStatus Status { get; set; } = ServiceControllerStatus.Stopped;
    public ServiceStartMode StartMode { get; set; } = ServiceStartMode.Manual;
    public string BinPath { get; set; } = "";
}

public static class ServiceDatabase
{
    private static readonly object Gate = new();

    private static string StatePath => Environment.GetEnvironmentVariable("SERVICECONTROL_STATE") is { Length: > 0 } p ? p
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ServiceControl", "services.tsv");

    /// <summary>Service names are case-insensitive, as on Windows.</summary>
    public static ServiceEntry Find(List<ServiceEntry> list, string name) =>
        list.Find(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Runs action on the registered services while holding the state file locked (also against the
    /// sc.exe process), then writes them back; nothing is written when action throws.</summary>
    public static T Update<T>(Func<List<ServiceEntry>, T> action)
    {
        string path = StatePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        lock (Gate)
            for (int attempt = 0; ; attempt++)
            {
                using var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                try { fs.Lock(0, 1); }
                catch (IOException) when (attempt < 200) { Thread.Sleep(25); continue; }
                var list = new List<ServiceEntry>();
                foreach (var line in new StreamReader(fs, Encoding.UTF8, false, 4096, true).ReadToEnd().Split('\n'))
                {
                    var f = line.TrimEnd('\r').Split('\t');
                    if (f.Length == 4)
                        list.Add(new ServiceEntry { Name = f[0], Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), f[1]),
                            StartMode = (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), f[2]), BinPath = f[3] });
                }
                T result = action(list);
                var bytes = Encoding.UTF8.GetBytes(string.Concat(list.Select(e => $"{e.Name}\t{e.Status}\t{e.StartMode}\t{e.BinPath}\n")));
                fs.SetLength(0);
                fs.Write(bytes, 0, bytes.Length);
                return result;
            }
    }
}
