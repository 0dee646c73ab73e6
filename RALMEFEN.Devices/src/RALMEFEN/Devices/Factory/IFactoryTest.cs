using System;

namespace RALMEFEN.Devices.Factory;

/// <summary>
/// Tests a device runs on itself in the factory.
/// </summary>
public interface IFactoryTest
{
    event EventHandler<TestEventArgs> TestStateChanged;

    event EventHandler<TestDataEventArgs<string>> TestDataReceived;

    bool IsTestRunning { get; }

    string RunningTest { get; }

    string[] Tests { get; }

    IUserPromptRequest<string, bool> UserPrompt { get; set; }

    IDevice Device { get; }

    bool RunTest(params string[] tests);

    string[] GetTestResults(int testIndex, string[] tests);
}
