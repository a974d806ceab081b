/*
 * Drives ServiceHelper, ServiceSuspender and ServiceRegistrar against a service table kept in a
 * tab-separated file named by SERVICECONTROL_STATE, with an sc.exe found in bin on PATH. The
 * constructor runs before each test, so each test gets a new state file. Register adds a row
 * through ServiceDatabase.Update, and the product's code then reads and changes that table through
 * the usual service API.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using ServiceControl;
using ZoneEye.Module;

/// <summary>Service jobs through the product's classes on the service control stand-in (state in a temp file,
/// sc.exe from the test folder's bin/ on PATH). One class: the state file is named by a process-wide variable.</summary>
public class ServiceControlTests
{
    public ServiceControlTests()
    {
        // Environment variables are process-wide, so these tests rely on xunit running one class's
        // tests one after another.
        Environment.SetEnvironmentVariable("SERVICECONTROL_STATE", Path.Combine(TestDb.TempDir(), "services.tsv"));
        string bin = Path.Combine(AppContext.BaseDirectory, "bin");
        // The check keeps bin from being added to PATH again each time the constructor runs.
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin))
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private static void Register(string name, ServiceControllerStatus status) =>
        ServiceDatabase.Update(l => { l.Add(new ServiceEntry { Name = name, Status = status }); return 0; });

    /// <summary>
    /// Polls every 100 ms for up to 15 s and returns either way; the assert that follows reports a
    /// timeout.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (!condition() && sw.ElapsedMilliseconds < 15000) Thread.Sleep(100);
    }

    [Fact]
    public void ServiceHelper_StartsStopsAndSetsStartMode()
    {
        Register("ZoneEyeLogs", ServiceControllerStatus.Stopped);
        Assert.True(ServiceHelper.SafeStartService("ZoneEyeLogs"));
        Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("ZoneEyeLogs"));
        // Toggling a running service stops it.
        ServiceHelper.ToggleService("ZoneEyeLogs");
        Assert.Equal(ServiceControllerStatus.Stopped, ServiceHelper.GetServiceStatus("ZoneEyeLogs"));

        ServiceHelper.SetServiceStartMode("ZoneEyeLogs", "Disabled");   // runs sc.exe config without waiting
        // The start mode comes back as a pair of display text and mode name.
        var disabled = new KeyValuePair<string, string>("停用", "Disabled");
        WaitFor(() => ServiceHelper.GetServiceStartMode("ZoneEyeLogs").Equals(disabled));
        Assert.Equal(disabled, ServiceHelper.GetServiceStartMode("ZoneEyeLogs"));

        string error = null;
        Assert.False(ServiceHelper.SafeStartService("ZoneEyeLogs", m => error = m));   // a disabled service does not start
        Assert.NotNull(error);
        // The callback receives a message naming the missing service, while GetServiceStatus
        // throws InvalidOperationException for it.
        Assert.False(ServiceHelper.SafeStopService("NotInstalled", m => error = m));
        Assert.Contains("NotInstalled", error);
        Assert.Throws<InvalidOperationException>(() => ServiceHelper.GetServiceStatus("NotInstalled"));
    }

    [Fact]
    public void ServiceSuspender_StopsRunningServicesAndRestartsOnlyThose()
    {
        // One service runs and one is stopped, so the suspender must restart only the one it
        // stopped.
        Register("ZoneEye", ServiceControllerStatus.Running);
        Register("ZoneEyePeriod", ServiceControllerStatus.Stopped);
        var notes = new List<string>();
        using (new ServiceSuspender(notes.Add, "ZoneEye", "ZoneEyePeriod", "ZoneEyeLogs"))
        {
            Assert.Equal(ServiceControllerStatus.Stopped, ServiceHelper.GetServiceStatus("ZoneEye"));
            Assert.Contains(notes, n => n.Contains("ZoneEyeLogs"));   // not installed: reported, the others go on
        }
        // Dispose restarts the service that was running and leaves the stopped one stopped.
        Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("ZoneEye"));
        Assert.Equal(ServiceControllerStatus.Stopped, ServiceHelper.GetServiceStatus("ZoneEyePeriod"));
    }

    [Fact]
    public void ServiceRegistrar_RegistersMissingServicesWhoseProgramsExist()
    {
        TestDb.Create();
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        // Every listed program except the log service's gets an empty file, so the log service has
        // no program and is not registered.
        var exes = ServiceRegistrar.Services.Where(s => s.Name != "ZoneEyeLogs").Select(s => s.RelExe).ToList();
        Register("ZoneEye", ServiceControllerStatus.Running);   // already registered: left as it is
        try
        {
            foreach (var rel in exes)   // the folder too, for when MONO_IOMAP maps the '\\' in RelExe
            {
                Directory.CreateDirectory(Path.Combine(root, rel.Split('\\')[0]));
                File.WriteAllText(Path.Combine(root, rel), "");
            }
            // Three new registrations; the service already in the table is not counted. New
            // services are set to Automatic but left stopped.
            Assert.Equal(3, ServiceRegistrar.EnsureRegistered("test"));
            var services = ServiceController.GetServices().Select(s => s.ServiceName).ToList();
            Assert.Equal(new[] { "ZoneEye", "ZoneEyePeriod", "ZoneEyeUtilService", "ZoneEyeDataSync" }, services);
            using var sync = new ServiceController("ZoneEyeDataSync");
            Assert.Equal(ServiceStartMode.Automatic, sync.StartType);
            Assert.Equal(ServiceControllerStatus.Stopped, sync.Status);
            Assert.Equal(ServiceControllerStatus.Running, new ServiceController("ZoneEye").Status);
        }
        finally { exes.ForEach(rel => File.Delete(Path.Combine(root, rel))); }
    }
}
