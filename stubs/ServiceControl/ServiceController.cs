// Stands in for the Windows service control manager as seen through System.ServiceProcess.ServiceController, whose
// members throw NotImplementedException under Mono. Declared in the global namespace, so it takes precedence over the
// framework class in files that import System.ServiceProcess; the framework's ServiceControllerStatus,
// ServiceStartMode and TimeoutException are used as they are. Services are the entries of the state file kept by
// ServiceDatabase (registered by the sc.exe stand-in); Start/Stop only change the recorded status: nothing is launched.
using System.ComponentModel;
using System.ServiceProcess;
using ServiceControl;

public class ServiceController : Component
{
    private ServiceControllerStatus? _status;

    public ServiceController(string name) => ServiceName = name;

    public string ServiceName { get; }

    /// <summary>Read once and cached until Refresh, as on Windows.</summary>
    public ServiceControllerStatus Status => _status ??= WithEntry(e => e.Status);

    public ServiceStartMode StartType => WithEntry(e => e.StartMode);

    public static ServiceController[] GetServices() =>
        ServiceDatabase.Update(list => list.Select(e => new ServiceController(e.Name)).ToArray());

    public void Refresh() => _status = null;

    public void Start() => WithEntry(e =>
    {
        if (e.StartMode == ServiceStartMode.Disabled || e.Status != ServiceControllerStatus.Stopped)
            throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.",
                new Win32Exception(e.StartMode == ServiceStartMode.Disabled ? 1058 : 1056));
        return e.Status = ServiceControllerStatus.Running;
    });

    public void Stop() => WithEntry(e =>
    {
        if (e.Status == ServiceControllerStatus.Stopped)
            throw new InvalidOperationException($"Cannot stop {ServiceName} service on computer '.'.", new Win32Exception(1062));
        return e.Status = ServiceControllerStatus.Stopped;
    });

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        DateTime end = DateTime.UtcNow + timeout;
        for (Refresh(); Status != desiredStatus; Refresh())
        {
            if (DateTime.UtcNow >= end) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
            Thread.Sleep(250);
        }
    }

    private T WithEntry<T>(Func<ServiceEntry, T> action) => ServiceDatabase.Update(list =>
    {
        var entry = ServiceDatabase.Find(list, ServiceName)
            ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.", new Win32Exception(1060));
        return action(entry);
    });
}
