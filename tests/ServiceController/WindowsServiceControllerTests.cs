using System;
using System.IO;
using System.Threading;
using Jallatix.WebAgent.Service;
using Topshelf;
using Xunit;

namespace Jallatix.Tests.ServiceController;

/// <summary>
/// The desktop helper against the service-manager stand-ins: the sc.exe stand-in (put on PATH) runs, in place of the
/// agent, a command that records the service as running with this process's id and leaves a marker.
/// </summary>
public class WindowsServiceControllerTests : IDisposable
{
    /// <summary>
    /// When this file holds this process's id, the controller treats the service as installed and
    /// running.
    /// </summary>
    private readonly string _record = Path.Combine(HostConfigurator.RunningServicesFolder, WindowsServiceController.ServiceName);
    private readonly string _marker = Path.Combine(Path.GetTempPath(), "sc-standin-test-" + Guid.NewGuid().ToString("N"));

    public WindowsServiceControllerTests()
    {
        var folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "stubs", "ServiceProcess", "sc.exe")))
            folder = Path.GetDirectoryName(folder);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs", "ServiceProcess") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The marker shows that sc ran, and the record makes the service look running afterwards.
        Environment.SetEnvironmentVariable("SC_STANDIN_COMMAND", $"touch '{_marker}'; echo {Environment.ProcessId} > '{_record}'");
        Directory.CreateDirectory(HostConfigurator.RunningServicesFolder);
        // Every test starts with the service seen as stopped.
        File.Delete(_record);
    }

    public void Dispose()
    {
        File.Delete(_record);
        File.Delete(_marker);
    }

    [Fact]
    public void StartWhenStoppedRunsScAndReportsTheChange()
    {
        var controller = new WindowsServiceController();
        var changed = new ManualResetEventSlim();
        controller.ConnectionStatusChanged += (s, e) => changed.Set();
        Assert.False(controller.Running);

        controller.Start();

        Assert.True(File.Exists(_marker));
        Assert.True(controller.Installed && controller.Running);
        Assert.True(changed.Wait(5000));
    }

    [Fact]
    public void StartWhenRunningDoesNotCallSc()
    {
        // Written before the controller is constructed, so the service is already seen as running.
        File.WriteAllText(_record, Environment.ProcessId.ToString());
        var controller = new WindowsServiceController();
        Assert.True(controller.Installed && controller.Running);

        controller.Start();

        // No marker means sc was never run.
        Assert.False(File.Exists(_marker));
    }
}
