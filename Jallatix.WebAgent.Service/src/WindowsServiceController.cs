/*
 * Tracks whether the agent's Windows service is installed and running, and can start it. The
 * constructor queries the service list once. Start runs sc.exe elevated, waits for it to exit,
 * then calls CheckStatusChange. That method re-queries the service and raises
 * ConnectionStatusChanged on a thread-pool task only when the running flag flips. Dispose only
 * clears both flags.
 */
using NLog;
using System.Diagnostics;
using System.ServiceProcess;

namespace Jallatix.WebAgent.Service;

public class WindowsServiceController
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public event EventHandler? ConnectionStatusChanged;

    /// <summary>
    /// Must equal the installed service's name, since CheckRunningStatus matches it exactly; it is
    /// quoted in the sc.exe arguments because it contains spaces.
    /// </summary>
    public const string ServiceName = "RALMEFEN Device Agent";
    public const string ProcessName = "Jallatix.WebAgent.Service";
    public const string ServiceDescription = "CYRIVIK RALMEFEN device communication and management service";

    public WindowsServiceController()
    {
        Logger.Debug("Starting windows starting monitor");
        CheckRunningStatus();
    }

    public void Dispose()
    {
        Installed = false;
        Running = false;
    }

    public bool Installed { get; private set; }

    public bool Running { get; private set; }

    public void Start()
    {
        Logger.Debug("Attempting to start windows service");
        // Running holds the result of the last query, not the live state, so this check uses
        // whatever the constructor or the last CheckStatusChange found.
        if (Running)
        {
            Logger.Debug("Windows service is already running");
            return;
        }

        try
        {
            ProcessStartInfo p = new();
            p.UseShellExecute = true;
            p.CreateNoWindow = true;
            p.WindowStyle = ProcessWindowStyle.Hidden;
            p.WorkingDirectory = Environment.CurrentDirectory;
            p.FileName = "sc.exe";
            p.Arguments = $"Start \"{ServiceName}\"";
            // The runas verb needs UseShellExecute and shows an elevation prompt; declining it
            // throws and lands in the catch below. Off Windows .NET takes no verb but "open".
            if (OperatingSystem.IsWindows())
                p.Verb = "runas";
            // Process.Start may return null when the shell hands the launch to an existing
            // process, and then nothing is waited on.
            Process.Start(p)?.WaitForExit();

            CheckStatusChange();
            Logger.Debug("Finished start windows service");
        }
        catch(Exception e)
        {
            Logger.Error("Unable to start Device Agent Windows Service");
            Logger.Error(e);
        }
    }

    private void CheckRunningStatus()
    {
        var service = ServiceController.GetServices().FirstOrDefault(p => p.ServiceName == ServiceName);
        if (service != null)
        {
            Installed = true;
            // StartPending counts as running, so a service that sc.exe has only just asked to
            // start is already reported as running.
            Running = service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending;
            string status = Running ? "Running" : "Stopped";
            Logger.Debug("Found the windows service with status :" + status);
        }
        else
        {
            Installed = false;
            Running = false;
            Logger.Warn($"Unable to find the Windows service: {ServiceName}. It does not appear to be installed");
        }
    }

    public void CheckStatusChange()
    {
        bool wasRunning = Running;
        CheckRunningStatus();
        if(wasRunning != Running)
            Task.Run(() => ConnectionStatusChanged?.Invoke(this, EventArgs.Empty));
    }
}

public enum EServiceCommand
{
    None = 128,
    SignIn = 129,
    SignOut = 130
}

public enum EServiceStatus
{
    /// <summary>
    /// These values follow the same numbering as ServiceControllerStatus, from Stopped as 1 to
    /// Paused as 7.
    /// </summary>
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
}
