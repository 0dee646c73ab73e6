/*
 * Contracts for running device tests. ITestManager starts named tests, asks the user questions
 * through UserPrompt and takes the answers through SetUserPromptResponse. It reports each finished
 * run through TestCompleted, with text results for each test. IDeviceTask is a disposable unit
 * that ties a task name to one device and tracks completion.
 */
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;
using System.Collections.Concurrent;
using System.Text;

namespace Jallatix.WebAgent.Core;
public interface ITestManager
{
    event EventHandler<Tuple<DeviceAgentRequest<DeviceInfo>, Dictionary<string, StringBuilder>>> TestCompleted;
    Action<DeviceAgentRequest<DeviceInfo>, string> UserPrompt { get; set; }
    
    void SetUserPromptResponse(DeviceInfo device, bool value);
    
    Task<string[]> GetTestTypes(DeviceInfo deviceInfo);
    
    Task<Dictionary<string, StringBuilder>[]> GetTestResults(DeviceInfo deviceInfo, int testResultIndex,
        params string[] testNames);

    Task<bool> RunTest(DeviceAgentRequest<DeviceInfo> request, params string[] testName);
    void OnTestStateChanged(IDeviceTask dup, TestEventArgs e);
    void OnTestRunCompleted(IDeviceTask dup, Dictionary<string, StringBuilder> resutls);
}

public interface IDeviceTask : IDisposable
{
    string TaskName { get; }
    IDevice Device { get; }
    DeviceInfo DeviceInfo { get; }
    bool IsCompleted { get; }
}
