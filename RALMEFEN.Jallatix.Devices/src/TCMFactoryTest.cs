/*
 * Runs factory self-tests on a TCMDevice through its ASCII command set. Test names are fetched
 * once by index and cached. A run starts each selected index in turn and polls device output lines
 * until a PASS or FAIL line arrives, answering ready prompts through UserPrompt on a background
 * task. Progress goes out through TestStateChanged and TestDataReceived, and stored results can be
 * read back by test name and run index. RunTest and its helpers share _remainingTests and
 * _currentTestIndex, which RunTest resets when it finishes.
 */
using NLog;
using RALMEFEN.Jallatix.Devices.Common;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RALMEFEN.Jallatix.Devices
{
    /// <summary>
    /// Factory Test Support for TCM Device
    /// </summary>
    public class TCMFactoryTest : IFactoryTest
    {
        /// <summary>
        /// Marker in a test-name reply that ends the name enumeration.
        /// </summary>
        private const string NotApplicableString = "N/A";
        /// <summary>
        /// Marker in test output that asks the operator whether to continue.
        /// </summary>
        private const string ReadyString = "[Y/n]";
        /// <summary>
        /// Text in collected output that shows the run was stopped; it triggers OnCancel and ends
        /// the run.
        /// </summary>
        private const string UserStopString = "User Stop";
        
        private readonly TCMDevice _device;
        /// <summary>
        /// Index of the running test within Tests, or -1 when none is running.
        /// </summary>
        private int _currentTestIndex;

        /// <summary>
        /// Test indexes still to run, consumed from the front by InitiateTestRun.
        /// </summary>
        private List<int> _remainingTests;
        /// <summary>
        /// Filled on the first access of Tests and not refreshed afterwards.
        /// </summary>
        private string[] _testNames;

        private readonly ICommandBuilder _commandBuilder;


        public event EventHandler<TestEventArgs> TestStateChanged;
        public event EventHandler<TestDataEventArgs<string>> TestDataReceived;

        public bool IsTestRunning { get; private set; }

        public string RunningTest => GetCurrentTest();

        public string[] Tests => GetDeviceTests();

        public IUserPromptRequest<string, bool> UserPrompt { get; set; }

        public IDevice Device => _device;

        private Tout GetCommandAttribute<Tout>(ETcmAsciiCommand command)
            where Tout : Attribute.CommandAttribute
        {
            return AttributeHelper.GetAttributeOfType<ETcmAsciiCommand, Tout>(command);
        }

        /// <summary>
        /// Queries TestName for indexes 0, 1, 2 and so on until a reply is null or contains
        /// NotApplicableString. A reply that splits on "-" into exactly two parts adds its trimmed
        /// second part and raises the retry budget; any other shape lowers it. The scan therefore
        /// also stops once malformed replies outnumber well-formed ones by five. For example, "T3 -
        /// Drop" yields "Drop".
        /// </summary>
        private string[] GetDeviceTests()
        {
            if (_testNames == null)
            {
                var modelTestList = new List<string>();
                var index = 0;
                var retry = 5;
                do
                {
                    var testName = _device.ReadLine(_commandBuilder.Build(ETcmAsciiCommand.TestName, EAccess.Get, new object[] { index++ })).Data.ToString();
                    if (testName == null || testName.Contains(NotApplicableString))
                        break;
                    var tests = testName.Split(new[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
                    if (tests.Count() == 2)
                    {
                        modelTestList.Add(tests[1].Trim());
                        retry++;
                    }
                    else
                        retry--;
                } while (retry > 0);

                _testNames = modelTestList.ToArray();
            }

            return _testNames;
        }

        /// <summary>
        /// Empty unless a test is running with a valid index.
        /// </summary>
        private string GetCurrentTest()
        {
            string test = string.Empty;
            if (IsTestRunning && _currentTestIndex >= 0)
                test = Tests[_currentTestIndex];
            return test;
        }

        /// <summary>
        /// Tests may run only while the device reports the Factory or Test state; an unreadable
        /// state counts as not allowed.
        /// </summary>
        private bool CanTest()
        {
            ETCMState? state = _device.GetDeviceState();
            return state != null && (state == ETCMState.Factory || state == ETCMState.Test);
        }

        /// <summary>
        /// Re-checks the device state before each test and throws CommunicationException when it is
        /// wrong or the device is disconnected; RunTest passes this to its caller. Each test is
        /// started with RunTestMode and its index, announced as Ready, then read until a result
        /// line arrives.
        /// </summary>
        private void InitiateTestRun()
        {
            while (_remainingTests.Any())
            {
                if (CanTest())
                {
                    _currentTestIndex = _remainingTests.First();
                    _remainingTests.RemoveAt(0);
                    
                    Logger.Debug($"Starting test T{_currentTestIndex}");
                    
                    if (Device.Connected)
                    {
                        _device.WriteLine(_commandBuilder.Build((ETcmAsciiCommand.RunTestMode), EAccess.Set, new object[] { _currentTestIndex }));
                        IsTestRunning = true;

                        TestStateChanged?.Invoke(this, new TestEventArgs(RunningTest, RALMEFEN.Devices.Factory.ETestState.Ready));

                        StringBuilder builder = OnTestInProgress(_currentTestIndex, out bool hasReceivedResult);

                        if (builder.Length > 0)
                        {
                            bool isUserStopped = builder.ToString().Contains(UserStopString);
                            // The run ends after the last test's result or on a user stop.
                            // Clearing the remaining list ends the outer loop and the event
                            // reports Completed; otherwise it reports InProgress.
                            bool performAbort = (hasReceivedResult && !_remainingTests.Any()) || isUserStopped;

                            if (isUserStopped)
                            {
                                UserPrompt?.OnCancel();
                            }

                            if (performAbort)
                            {
                                _remainingTests.Clear();
                            }

                            TestDataReceived?.Invoke(this, new TestDataEventArgs<string>(
                                                                                        Tests[_currentTestIndex],
                                                                                        builder.ToString(),
                                                                                        performAbort ? RALMEFEN.Devices.Factory.ETestState.Completed : RALMEFEN.Devices.Factory.ETestState.InProgress));
                        }
                    }
                    else
                    {
                        throw new CommunicationException("Device is either disconnected or not available");
                    }
                }
                else
                {
                    Logger.Error("Cannot run the test due to it's current state");
                    throw new CommunicationException("Device isn't in FACTORY/TEST State");
                }
            }
        }

        /// <summary>
        /// Polls one line every 100 ms, appending every non-empty line, until the latest line
        /// contains PASS or FAIL. Read timeouts are logged and polling continues, and other read
        /// errors are logged and skipped. An InvalidOperationException ends polling and, like any
        /// failure reaching the outer catch, is wrapped in a CommunicationException.
        /// </summary>
        private StringBuilder OnTestInProgress(int runningTestIndex, out bool hasReceivedResult)
        {
            hasReceivedResult = false;
            var testDataBuilder = new StringBuilder();
            try
            {
                do
                {
                    Thread.Sleep(100);
                    try
                    {
                        var testData = _device.ReadLine();
                        if (!string.IsNullOrEmpty(testData))
                        {
                            if (testData.Contains(ReadyString))
                            {
                                //For factory test, simple Y/N prompt is needed before proceeding
                                _ = Task.Run(() =>
                                {
                                    // The prompt runs on a separate task so reading continues
                                    // meanwhile. With no prompt handler the answer is "N", and
                                    // nothing is sent if the run has ended by the time the answer
                                    // is known.
                                    bool proceed = false;
                                    if (UserPrompt != null)
                                    {
                                        proceed = UserPrompt.OnUserInputRequest($"Ready to continue {GetCurrentTest()} test ?");
                                    }

                                    if (IsTestRunning)
                                    {
                                        _device.Write(new DeviceCommand { Command = proceed ? "Y" : "N" }, false);
                                    }
                                });
                            }

                            // Recomputed for every non-empty line, so only a line that itself
                            // contains PASS or FAIL ends polling.
                            hasReceivedResult = testData.Contains("PASS") || testData.Contains("FAIL");
                            testDataBuilder.AppendLine(testData);
                        }
                    }
                    catch (TimeoutException toe)
                    {
                        Logger.Trace(toe, "Read time out!!!");
                    }
                    catch (InvalidOperationException ioe)
                    {
                        Logger.Debug(ioe, $"Due to connection error, cannot read the test data of T{runningTestIndex}");
                        throw;
                    }
                    catch (System.Exception e)
                    {
                        Logger.Debug(e, $"Error while reading the test data T{runningTestIndex}");
                    }
                } while (!hasReceivedResult);
            }
            catch (System.Exception e)
            {
                Logger.Debug(e, $"Couldn't run the test T{runningTestIndex} as the connection to {Device.Name} failed");
                throw new CommunicationException($"Couldn't run the test T{runningTestIndex} as the connection to {Device.Name} failed", e);
            }

            return testDataBuilder;
        }

        /// <summary>
        /// CommunicationException is rethrown, and any other error makes the result false. The
        /// running flag and current index are always reset at the end.
        /// </summary>
        public bool RunTest(params string[] tests)
        {
            bool result = true;
            try
            {
                var availableTests = Tests.ToList();
                // Tests are matched by name. An unknown name becomes index -1 and fails the run
                // before any test starts; that is caught below and returns false. With no names
                // given, every test runs.
                _remainingTests = tests != null && tests.Any() ? tests.Select(test => availableTests.IndexOf(test)).ToList() : Enumerable.Range(0, availableTests.Count).ToList();
                if (_remainingTests.Contains(-1))
                    throw new ArgumentException("Unknown test name", nameof(tests));
                Logger.Debug("Run Test:" + string.Join(",", _remainingTests));
                InitiateTestRun();
            }
            catch (CommunicationException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                Logger.Debug(e, $"Couldn't run the test - {tests}");
                result = false;
            }
            finally
            {
                IsTestRunning = false;
                _currentTestIndex = -1;
            }

            return result;
        }

        /// <summary>
        /// Looks up each name's position in Tests (-1 if absent) and reads IndexedTestResults for
        /// that position and the given run index. Empty replies become empty strings, and results
        /// keep the order of the input names.
        /// </summary>
        public string[] GetTestResults(int testIndex, string[] tests)
        {
            var testResults = new List<StringBuilder>();
            foreach (var test in tests)
            {
                Logger.Debug("Getting Test Results for :" + test);
                var testNumber = Array.IndexOf(Tests, test);
                var testResult = _device.ReadLine(_commandBuilder.Build(ETcmAsciiCommand.IndexedTestResults, EAccess.Get, new object[] { testNumber, testIndex })).Data.ToString();
                testResults.Add(new StringBuilder(!string.IsNullOrEmpty(testResult) ? testResult : string.Empty));
            }

            return testResults.Select(p => p.ToString()).ToArray();
        }

        /// <summary>
        /// Takes the device's command builder so that test commands are built the same way the
        /// device builds its own.
        /// </summary>
        public TCMFactoryTest(TCMDevice device)
        {
            _device = device;
            _commandBuilder = device.CommandBuilder;
            _currentTestIndex = -1;
            IsTestRunning = false;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
