// Stands in for Windows sc.exe: the verbs the product runs (create NAME binPath= X start= M, config NAME start= M,
// delete NAME) on the service control stand-in's state file (ServiceControl.ServiceDatabase), with sc.exe's
// messages and exit codes (1060 not installed, 1073 already exists). It launches nothing.
using System.ServiceProcess;
using ServiceControl;

internal static class Program
{
    private static int Main(string[] args)
    {
        string verb = args.Length > 1 ? args[0].ToLowerInvariant() : "";
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 2; i + 1 < args.Length; i += 2) options[args[i].TrimEnd('=')] = args[i + 1];
        // Only auto, demand and disabled are mapped here; any other start= value, including boot,
        // system and delayed-auto, which the real sc.exe accepts, gives the usage message and exit
        // code 1639.
        ServiceStartMode? mode = !options.TryGetValue("start", out var start) ? null : start.ToLowerInvariant() switch
        {
            "auto" => ServiceStartMode.Automatic,
            "demand" => ServiceStartMode.Manual,
            "disabled" => ServiceStartMode.Disabled,
            _ => (ServiceStartMode)(-1),
        };
        if (verb is not ("create" or "config" or "delete") || mode == (ServiceStartMode)(-1))
        {
            Console.WriteLine("USAGE: sc create|config|delete [service name] binPath= <path> start= <auto|demand|disabled>");
            return 1639;
        }
        string name = args[1];
        options.TryGetValue("binPath", out var binPath);
        int code = ServiceDatabase.Update(list =>
        {
            var entry = ServiceDatabase.Find(list, name);
            if (verb == "create")
            {
                if (entry != null) return 1073;
                list.Add(new ServiceEntry { Name = name, BinPath = binPath ?? "", StartMode = mode ?? ServiceStartMode.Manual });
                return 0;
            }
            if (entry == null) return 1060;
            if (verb == "delete") list.Remove(entry);
            else
            {
                entry.StartMode = mode ?? entry.StartMode;
                entry.BinPath = binPath ?? entry.BinPath;
            }
            return 0;
        });
        string op = verb == "create" ? "CreateService" : verb == "config" ? "ChangeServiceConfig" : "DeleteService";
        Console.WriteLine(code switch
        {
            0 => $"[SC] {op} SUCCESS",
            1073 => "[SC] CreateService FAILED 1073:\n\nThe specified service already exists.",
            _ => "[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.",
        });
        return code;
    }
}
