using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using System.Threading;
using NLog;
using Polly;
using RALMEFEN.Communication;

namespace RALMEFEN.Devices.XP3i
{
    /// <summary>
    /// Wraps one ICommunication and serializes every command/response exchange on it by locking the
    /// communication object, so a reply is never read by a different caller than the one that sent
    /// the command.
    /// </summary>
    public class CommonDeviceCommunication
    {
        private ICommunication _communication;
        /// <summary>
        /// Reference count of Open calls; the port is opened on the first Open and closed only when
        /// the count returns to zero.
        /// </summary>
        private int openCount;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public CommonDeviceCommunication(ICommunication communication)
        {
            _communication = communication;
        }

        /// <summary>
        /// Sends a command and returns its trimmed reply, retrying once after 500 ms if the reply
        /// contains "X," or "N,". If the retry still carries one of these, that reply is returned
        /// as is.
        /// </summary>
        public string SendCommandToDevice(string command, int timeout = 0, bool? enableConfig = false, bool numberWriteCommand = false)
        {
            lock (_communication)
            {
                // The lock is re-entrant for the same thread, so the nested locks in NumberWrites
                // and QueryResponses do not deadlock.
                var retryPolicy = Policy.HandleResult<string>(s => s.Contains("X,") || s.Contains("N,"))
                    .WaitAndRetry(
                        new[]
                        {
                            TimeSpan.FromMilliseconds(500)
                        },
                        (exception, timeSpan, retryCount, context) =>
                        {
                            Logger.Warn("Invalid response. Retrying command:" + command);
                        });
                // enableConfig only matters on the NumberWrites path; QueryResponses ignores it.
                return numberWriteCommand
                    ? retryPolicy.Execute(() => NumberWrites(command, enableConfig))
                    : retryPolicy.Execute(() => QueryResponses(command, timeout, ""));
            }
        }

        /// <summary>
        /// Returns true only when the trimmed reply is exactly "1"; any other reply or any
        /// exception gives false.
        /// </summary>
        public bool NumberResponses(ICommunication communication, string command)
        {
            try
            {
                // The lock is taken on the instance's own communication, but the write and read go
                // to the communication passed in.
                lock (_communication)
                {
                    communication.WriteLine(command);
                    string lineRead;
                    lineRead = communication.ReadLine().Trim();
                    Logger.Info("Command:" + command + ".Response:" + lineRead);
                    if (lineRead.Equals("1"))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return false;
        }

        /// <summary>
        /// A non-null enableConfigProperty appends " 1" or " 0" to the command; null sends the
        /// command unchanged. Errors are logged and give an empty string, which the retry policy
        /// does not treat as invalid.
        /// </summary>
        public string NumberWrites(string command, bool? enableConfigProperty)
        {
            lock (_communication)
            {
                try
                {
                    if (enableConfigProperty != null)
                    {
                        command += enableConfigProperty.GetValueOrDefault() ? " 1" : " 0";
                    }

                    _communication.WriteLine(command);
                    var multiLineRead = _communication.ReadLine();

                    Logger.Info("Command:" + command + ".Response:" + multiLineRead);

                    return multiLineRead;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// For simple commands that have a return statement ~X=We
        /// </summary>
        /// <param name="command"></param>
        /// <param name="milliSecondTimeout"></param>
        /// <param name="commandWPassword"> We don't want to log the password command having {0} to be faster then adding an if condition
        /// It will be blank by default</param>
        /// <returns></returns>
        public string QueryResponses(string command, int milliSecondTimeout = 0, string commandWPassword = "")
        {
            lock (_communication)
            {
                // Stale bytes are discarded first, so the line read next belongs to this command.
                _communication.Flush();
                _communication.WriteLine(command);
                if (milliSecondTimeout > 0)
                {
                    Thread.Sleep(milliSecondTimeout);
                }

                // The first terminator that arrives within the read timeout wins; each one tried
                // after a timeout costs another full timeout, so a reply with no terminator at all
                // waits three timeouts and then throws TimeoutException.
                var eolsToCheck = new[] { "\r\n", "\n", "\r" }; // check in order
                string rsp = ReadLineWithArbitraryEOL(eolsToCheck);
                // Passing any non-empty commandWPassword suppresses logging of both the command
                // and its reply.
                if (string.IsNullOrEmpty(commandWPassword))
                {
                    Logger.Info("Command:" + command + ".Response:" + rsp);
                }
                return rsp.Trim();
            }
        }

        /// <summary>
        /// For commands that have a simple multiline response that will be in the number of lines that need to be read
        /// E.g xb cmd will show 4 lines of X,++++++.2,0,0 
        /// </summary>
        /// <param name="command">Serial command to run</param>
        /// <param name="numberOfLines">Number of lines the command response will return</param>
        /// <returns>list of strings each having the line response of the command</returns>
        public List<string> SendCommandWithSimpleMultiLineResponse(string command, int numberOfLines)
        {
            // Reads exactly numberOfLines lines; a reply shorter than that blocks until the read
            // times out and the exception propagates to the caller.
            var response = new List<string>();
            lock (_communication)
            {
                _communication.WriteLine(command);
                for (int i = 0; i < numberOfLines; i++)
                {
                    response.Add(_communication.ReadLine());
                }
            }

            return response;
        }

        public void Flush()
        {
            lock (_communication)
            {
                _communication.Flush();
            }
        }

        public void Open()
        {
            lock (_communication)
            {
                // Flushing right after opening discards anything the device sent before this
                // session.
                if (openCount < 1)
                {
                    _communication.Open();
                    _communication.Flush();
                }

                openCount += 1;
            }
        }

        public void Close()
        {
            lock (_communication)
            {
                // Close calls beyond the Open count drive the count negative; it is logged below
                // but not reset, so a later Open will not reopen the port until the count climbs
                // back above zero.
                openCount -= 1;
                if (openCount == 0 && _communication.IsOpen)
                {
                    try
                    {
                        _communication.Close();
                    }
                    catch (CommunicationException)
                    {
                        //Dont do anything. work around a bug in the ralmefen communication lib
                    }
                }

                if (openCount < 0)
                {
                    Logger.Warn("Open count is lower than it should be! {trace}" ,Environment.StackTrace);
                }
            }
        }

        /// <summary>
        /// For Commands with a very big multiline response and a pretty large timeout
        /// Likely the device will send X after it is done,and we can use the X as an indicator to stop reading
        /// Or for responses large we can specify other things in the responses like for meta data ?DLD we can use end of meta data tags in the response
        /// </summary>
        /// <param name="command"></param>
        /// <param name="endOfContentIndicators"></param>
        /// <param name="readByLines"></param>
        /// <param name="timeoutSafety"></param>
        /// <param name="waitBeforeReading"> Sleep before attempting to read a response</param>
        /// <returns></returns>
        public string SendCommandToDeviceWithMultiLineResponse(string command,
            List<string> endOfContentIndicators, bool readByLines = true, int timeoutSafety = 0,
            int waitBeforeReading = 0, bool skipLogResponse = false)
        {
            // Returns the raw accumulated reply, including the end indicator, or an empty string
            // if reading failed before any data arrived.
            lock (_communication)
            {
                //By default timeout is 1000 if not timeoutSafety will be set to default
                _communication.WriteLine(command);
                if (waitBeforeReading > 0)
                {
                    Thread.Sleep(waitBeforeReading);
                }

                // Any text from the indicators anywhere in the reply ends the read, so an
                // indicator that also appears inside the data ends it early.
                var dataReceived = ReadUntilEndOfResponse(endOfContentIndicators, readByLines, timeoutSafety);
                if (!skipLogResponse)
                {
                    Logger.Info("Command:" + command + ".Response:" + dataReceived);
                }

                return dataReceived;
            }
        }

        /// <summary>
        /// Reads until the accumulated text contains one of the indicators. The configured timeout
        /// applies to the first read, and every later read uses timeoutSafety, or 1000 ms when that
        /// is 0.
        /// </summary>
        private string ReadUntilEndOfResponse(List<string> endOfContentIndicators, bool readByLines = true,
            int timeoutSafety = 0, bool retry = true)
        {
            var dataRead = new StringBuilder();
            bool indicatorMatchFound = false;
            var timeoutBefore = _communication.TimeOut;
            try
            {
                while (!indicatorMatchFound)
                {
                    if (!readByLines)
                    {
                        dataRead.Append(_communication.Read());
                    }
                    else
                    {
                        dataRead.Append(_communication.ReadLine());
                    }
                    // Set after the first read, so a device that is slow to start replying is
                    // given the original timeout, not the safety one.
                    _communication.TimeOut = timeoutSafety != 0 ? timeoutSafety : 1000;
                    foreach (string indicator in endOfContentIndicators)
                    {
                        // The whole buffer is searched after each chunk, because an indicator can
                        // be split across two reads.
                        if (dataRead.ToString().IndexOf(indicator, StringComparison.Ordinal) != -1)
                        {
                            indicatorMatchFound = true;
                            break;
                        }
                    }
                }
                _communication.Flush();
                return dataRead.ToString();
            }
            catch (Exception e)
            {
                // Only a read that already received some data is resumed; a timeout with nothing
                // read logs an error and returns an empty string.
                if (retry && !string.IsNullOrEmpty(dataRead.ToString()))
                {
                    return RetryRead(dataRead, endOfContentIndicators, readByLines, timeoutSafety);
                }

                // A resumed read hands back whatever it received so the caller can keep it.
                if (!retry)
                {
                    return dataRead.ToString();
                }

                _communication.Flush();
                Logger.Error(e,"Error while reading until end of response.Could not get any data from com port likely timed out");
            }
            finally
            {
                // The previous timeout is restored, with 0 treated as 1000 ms.
                _communication.TimeOut = timeoutBefore != 0 ? timeoutBefore : 1000;
                _communication.Flush();
            }

            return string.Empty;
        }

        /// <summary>
        /// Resumes a timed-out read up to three more times, one second apart. retry: false stops
        /// the inner read from recursing into this method again.
        /// </summary>
        private string RetryRead(StringBuilder dataRead, List<string> endOfContentIndicators, bool readByLines = true,
            int timeoutSafety = 0)
        {
            Logger.Info("Timed out when reading Meta data response. Retrying read again");
            var remainingData = new StringBuilder();
            Policy
                .Handle<Exception>()
                .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(1))
                .ExecuteAndCapture(() =>
                {
                    remainingData.Append(ReadUntilEndOfResponse(endOfContentIndicators, readByLines, timeoutSafety,
                        retry: false));
                    if (!endOfContentIndicators.Exists(i => (dataRead.ToString() + remainingData).Contains(i)))
                    {
                        throw new TimeoutException("End of response not reached.");
                    }
                });
            // Each inner read returns what it received; a read that has not reached an indicator
            // is retried and its data is kept.
            dataRead.Append(remainingData);

            // If no indicator is found even after the retries, the partial data is discarded and
            // an empty string is returned.
            foreach (string indicator in endOfContentIndicators)
            {
                if (dataRead.ToString().Contains(indicator))
                {
                    Logger.Info("Reached end of response after retrying.");
                    return dataRead.ToString();
                }
            }

            Logger.Info("Could not get data after retrying read. Returning empty string.");
            return string.Empty;
        }

        /// <summary>
        /// Tries to read a line of characters terminated by one of the given EOL sequences.
        /// </summary>
        /// <param name="possibleEOLs">array of possible EOLs</param>
        /// <param name="timeoutMs">read timeout (default 1000ms)</param>
        /// <returns>string read up to but not including the matched EOL</returns>
        public string ReadLineWithArbitraryEOL(string[] possibleEOLs, int timeoutMs = 1000)
        {
            // NewLine and TimeOut are changed for the probe and restored in finally, even when the
            // read throws.
            string origNewLine = _communication.NewLine;
            int origTimeout = _communication.TimeOut;

            try
            {
                // Set short timeout for quick loop
                _communication.TimeOut = timeoutMs;

                foreach (string eol in possibleEOLs)
                {
                    _communication.NewLine = eol;
                    try
                    {
                        // This returns once it sees eol or times out
                        return _communication.ReadLine();
                    }
                    catch (TimeoutException)
                    {
                        // Try next EOL
                    }
                }

                throw new TimeoutException("No line terminator matched within the given time.");
            }
            finally
            {
                // Restore original settings
                _communication.NewLine = origNewLine;
                _communication.TimeOut = origTimeout;
            }
        }
    }
}
