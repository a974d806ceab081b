/*
 * Registers ZoneEyeUtilWorker as a hosted background service in the generic host, lets it run as a
 * Windows Service, and waits until the host shuts down.
 */
using ZoneEyeUtilService;

internal class Program
{
    static async Task Main(string[] args)
    {
        var builder = Host.CreateDefaultBuilder(args)
            .ConfigureServices(services =>
            {
                services.AddHostedService<ZoneEyeUtilWorker>(); // 加入 Worker
            })
            .UseWindowsService(); // 支援 Windows Service

        var host = builder.Build();
        await host.RunAsync();
    }
}
