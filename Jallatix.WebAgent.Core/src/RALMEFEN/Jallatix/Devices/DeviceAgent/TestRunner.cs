/*
 * Runs a named set of tests on a device and passes progress, user prompts and results to an
 * ITestManager. RunTest connects the device on a worker thread, registers this runner as the
 * test's prompt handler and data handler, and starts the tests. Each data event adds to a per-test
 * buffer, and a Completed status disconnects the device and hands every buffer to the manager.
 * Prompts block the calling thread on a ManualResetEvent until SetUserPromptResponse or OnCancel
 * signals it, or 30 minutes pass. Dispose unhooks the data handler and releases the event.
 */
using Jallatix.WebAgent.Core;

using NLog;

using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RALMEFEN.Jallatix.Devices.DeviceAgent
{
    internal class TestRunner : IDeviceTask, IUserPromptRequest<string, bool>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly string[] _testNames;
        /// <summary>
        /// Starts unsignalled. OnUserInputRequest waits on it, while SetUserPromptResponse,
        /// OnCancel and a failed RunTest set it.
        /// </summary>
        private readonly ManualResetEvent _userInputResetEvent = new ManualResetEvent(false);
        private readonly ITestManager _testManagerInstance;
        /// <summary>
        /// Answer returned by OnUserInputRequest. It is written before the event is set, so the
        /// woken thread reads the new value.
        /// </summary>
        private bool _userPromptResponse = false;

        internal TestRunner(ITestManager testManager, DeviceAgentRequest<DeviceInfo> request, IDevice deviceInstance, string[] testNames)
        {
            Request = request;
            Device = deviceInstance;
            _testNames = testNames;
            _testManagerInstance = testManager;
            Results = new Dictionary<string, StringBuilder>();

            // Forwards test state changes to the manager, with this runner as sender, from
            // construction onward rather than only during RunTest.
            if (Device.ReadConfiguration() is IFactoryConfiguration configuration)
            {
                configuration.Test.TestStateChanged += (s, e) =>
                {
                    _testManagerInstance.OnTestStateChanged(this, e);
                };
            }
        }

        internal DeviceAgentRequest<DeviceInfo> Request { get; }
        public string TaskName => "Run Test";
        public IDevice Device { get; set; }
        public bool IsCompleted { get; private set; } = false;

        /// <summary>
        /// Device description taken from the request payload.
        /// </summary>
        public DeviceInfo DeviceInfo => Request.Request;
        internal Dictionary<string, StringBuilder> Results { get; }

        /// <summary>
        /// Keyed by test name. The first event for a name creates its buffer, and each event's data
        /// is added as a new line.
        /// </summary>
        private void Test_TestDataReceived(object sender, TestDataEventArgs<string> e)
        {
            StringBuilder tempBuffer = null;
            if (!(Results.ContainsKey(e.Name)))
            {
                Results.Add(e.Name, new StringBuilder());
            }
            tempBuffer = Results[e.Name];

            if (tempBuffer is StringBuilder buffer)
            {
                buffer.AppendLine(e.Data);
                // Reflects only the latest event, so a later event that is not Completed sets it
                // back to false.
                IsCompleted = e.Status == ETestState.Completed;
                if (IsCompleted)
                {
                    // Disconnects only while still connected, then passes the whole Results
                    // dictionary, covering every test name seen so far.
                    if (Device.Connected)
                    {
                        Device.Disconnect();
                    }
                    _testManagerInstance.OnTestRunCompleted(this, Results);
                }
            }
        }

        /// <summary>
        /// Returns the result of the device's RunTest, or false if its configuration is not an
        /// IFactoryConfiguration. Throws when Device is null.
        /// </summary>
        internal async Task<bool> RunTest()
        {
            bool status = false;
            if (Device == null)
            {
                Logger.Debug("Couldn't find the device " + Request.Request.Name);
                throw new System.Exception("Couldn't find the device " + Request.Request.Name);
            }

            try
            {
                await Task.Run(() =>
                {
                    Device.Connect();
                    if (Device.ReadConfiguration() is IFactoryConfiguration config)
                    {
                        // Clears any leftover signal from an earlier prompt, so the next wait
                        // blocks.
                        _userInputResetEvent.Reset();
                        config.Test.UserPrompt = this;
                        config.Test.TestDataReceived += Test_TestDataReceived;
                        Logger.Debug("Test Run on " + Device.Name + " initiated");
                        // Runs synchronously inside Task.Run, so an awaiting caller is not blocked
                        // while the tests run.
                        status = config.Test.RunTest(_testNames);
                        Logger.Debug("Status of RunTest on " + Device.Name + " is " + (status ? "Success" : "Failed"));
                    }
                });
            }
            catch (System.Exception e)
            {
                // Wakes any thread waiting in OnUserInputRequest, then disconnects and rethrows
                // the original exception.
                _userInputResetEvent.Set();
                Device.Disconnect();
                Console.WriteLine(e);
                throw;
            }
            return status;
        }

        internal void SetUserPromptResponse(bool value)
        {
            _userPromptResponse = value;
            _userInputResetEvent.Set();
        }

        /// <summary>
        /// Asks the manager to show the message, then blocks up to 30 minutes for an answer. On
        /// timeout it returns whatever _userPromptResponse last held, which is false unless an
        /// earlier answer set it to true.
        /// </summary>
        public bool OnUserInputRequest(string message)
        {
            _testManagerInstance.UserPrompt(Request, message);
            _userInputResetEvent.WaitOne(TimeSpan.FromMinutes(30));
            // Resets after waking, so the next prompt waits again.
            _userInputResetEvent.Reset();
            return _userPromptResponse;
        }

        /// <summary>
        /// Answers the pending prompt with false and wakes the waiting thread; always returns true.
        /// </summary>
        public bool OnCancel()
        {
            _userPromptResponse = false;
            _userInputResetEvent.Set();
            return true;
        }

        /// <summary>
        /// Reads the configuration again to remove the data handler added in RunTest, then disposes
        /// the wait event. After that, Set or WaitOne on the event throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (Device.ReadConfiguration() is IFactoryConfiguration configuration)
            {
                configuration.Test.TestDataReceived -= Test_TestDataReceived;
            }

            _userInputResetEvent.Dispose();
        }
    }
}
