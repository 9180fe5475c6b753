/*
 * Picks a mode from the first command-line argument, compared case-insensitively. --service runs
 * AgentWorker inside a generic host registered as a Windows service, four flags print a
 * ServiceControl result, and anything else, including no argument, opens MainForm.
 */
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
namespace SyneDor;
static class Program
{
    /// <summary>
    /// WinForms needs the single-threaded apartment on its UI thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        return (args.Length > 0 ? args[0].ToLowerInvariant() : "") switch
        {
            "--service" => RunService(args),
            "--install" => Out(ServiceControl.Install()),
            "--uninstall" => Out(ServiceControl.Uninstall()),
            "--start" => Out(ServiceControl.Start()),
            "--stop" => Out(ServiceControl.Stop()),
            _ => RunWinForms(),
        };
    }
    static int Out(string msg) { Console.WriteLine(msg); return 0; }
    static int RunWinForms()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
        return 0;
    }
    static int RunService(string[] args)
    {
        var b = Host.CreateApplicationBuilder(args);
        b.Services.AddWindowsService(o => o.ServiceName = AppInfo.ServiceName);
        b.Services.AddHostedService<AgentWorker>();
        // Run blocks until the host stops.
        b.Build().Run();
        return 0;
    }
}
