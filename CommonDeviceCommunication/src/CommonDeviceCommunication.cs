/*
 * Runs text command and response exchanges with a device over one shared ICommunication, and locks
 * on that object for every exchange. Single-line commands go through SendCommandToDevice, which
 * retries once after 500 ms when the reply contains "X," or "N,". It then hands off either to a
 * write that can carry a " 1" or " 0" suffix or to a query that flushes first. Multi-line replies
 * are read until one of the given end markers appears; the port timeout grows with each read and
 * is restored afterwards, and a partial read that timed out is resumed. Open and Close keep a
 * reference count, so the port is opened by the first Open and closed when the count drops back to
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Security;
using System.Numerics;
using System.ServiceModel;
using System.Text;
using System.Threading;
using NLog;
using Polly;
using Polly.Retry;
using RALMEFEN.Communication;

namespace CommonDeviceCommunication
{
    public class CommonDeviceCommunication
    {
        private ICommunication _communication;
        /// <summary>
        /// Counts Open calls not yet matched by Close, and is changed only while the lock on
        /// _communication is held.
        /// </summary>
        private int openCount;

        public CommonDeviceCommunication(ICommunication communication)
        {
            _communication = communication;
        }

        /// <summary>
        /// Because enableConfig defaults to false, a number write gets " 0" appended unless null is
        /// passed. Polly's HandleResult only inspects returned strings, so exceptions thrown by
        /// QueryResponses are not retried and reach the caller. If the single retry still returns
        /// "X," or "N,", that reply is returned as it is.
        /// </summary>
        public string SendCommandToDevice(string command, int timeout = 0, bool? enableConfig = false, bool numberWriteCommand = false)
        {
            lock (_communication)
            {
                // The policy is built on every call and has one delay entry, so the command is
                // sent at most twice.
                var policy =
                    Policy.HandleResult<string>(s => s.Contains("X,") || s.Contains("N,"))
                        .WaitAndRetry(new[] {TimeSpan.FromMilliseconds(500)}, (exception, timeSpan, retryCount, context) =>
                        {
                            Logger.Warn("Invalid response. Retrying command:" + command);
                        });

                return numberWriteCommand
                    ? policy.Execute(() => NumberWrites(command, enableConfig))
                    : policy.Execute(() => QueryResponses(command, timeout));
            }
        }

        /// <summary>
        /// Writes to the communication passed in while locking the instance's _communication.
        /// Returns true only when the trimmed reply is exactly "1". Any exception is logged and
        /// gives false.
        /// </summary>
        public bool NumberResponses(ICommunication communication, string command)
        {
            try
            {
                lock (_communication)
                {
                    communication.WriteLine(command);
                    var response = communication.ReadLine().Trim();
                    Logger.Info("Command:" + command + ".Response:" + response);
                    if (response.Equals("1"))
                        return true;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return false;
        }

        /// <summary>
        /// A null enableConfigProperty leaves the command unchanged. For example, "CFG" with false
        /// is sent as "CFG 0", and with true as "CFG 1". The reply is returned untrimmed.
        /// </summary>
        public string NumberWrites(string command, bool? enableConfigProperty)
        {
            lock (_communication)
            {
                try
                {
                    if (enableConfigProperty != null)
                    {
                        if (enableConfigProperty == true)
                            command += " 1";
                        else
                            command += " 0";
                    }

                    _communication.WriteLine(command);
                    var response = _communication.ReadLine();
                    Logger.Info("Command:" + command + ".Response:" + response);
                    return response;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    // An empty string contains neither "X," nor "N,", so a failed write is not
                    // retried by SendCommandToDevice.
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// A non-empty commandWPassword only suppresses logging; it is never sent. Exceptions from
        /// WriteLine or ReadLine are not caught here.
        /// </summary>
        public string QueryResponses(string command, int milliSecondTimeout = 0, string commandWPassword = "")
        {
            lock (_communication)
            {
                // Discards any stale input so that the line read next belongs to this command.
                _communication.Flush();
                _communication.WriteLine(command);

                if (milliSecondTimeout > 0)
                    Thread.Sleep(milliSecondTimeout);
                var response = _communication.ReadLine().Trim();

                if (string.IsNullOrEmpty(commandWPassword))
                    Logger.Info("Command:" + command + ".Response:" + response);

                return response;
            }
        }

        /// <summary>
        /// Reads exactly numberOfLines lines and leaves them untrimmed; a count of zero or less
        /// gives an empty list after the command is sent.
        /// </summary>
        public List<string> SendCommandWithSimpleMultiLineResponse(string command, int numberOfLines)
        {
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
                // Only the first of several nested Open calls opens and flushes the port. Because
                // the check is below one, a count that has gone negative also reopens it.
                if (openCount < 1)
                {
                    _communication.Open();
                    _communication.Flush();
                }

                openCount++;
            }
        }

        /// <summary>
        /// The port is closed only when the count reaches exactly zero, and a
        /// CommunicationException from closing is ignored. An unmatched Close drives the count
        /// negative and logs the current stack trace.
        /// </summary>
        public void Close()
        {
            lock (_communication)
            {
                openCount--;
                if (openCount == 0)
                {
                    if (_communication.IsOpen)
                    {
                        try
                        {
                            _communication.Close();
                        }
                        catch (CommunicationException)
                        {

                        }
                    }
                }
                if (openCount < 0)
                    Logger.Warn("Open count is lower than it should be! {trace}",Environment.StackTrace);
            }

        }

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        public string SendCommandToDeviceWithMultiLineResponse(string command, List<string> endOfContentIndicators, bool readByLines = true, int timeoutSafety = 0, int waitBeforeReading = 0,
            bool skipLogResponse = false)
        {

            lock (_communication)
            {
                _communication.WriteLine(command);

                if (waitBeforeReading > 0)
                {
                    Thread.Sleep(waitBeforeReading);
                }
                // ReadUntilEndOfResponse raises the timeout on every read, so the original value
                // is saved here and restored in the finally block even when reading throws.
                var originalTimeOut = _communication.TimeOut;
                string response;
                try
                {
                    response = ReadUntilEndOfResponse(endOfContentIndicators, readByLines, timeoutSafety);
                }
                finally
                {
                    _communication.TimeOut = originalTimeOut;
                }

                if (!skipLogResponse)
                {
                    Logger.Info("Command:" + command + ".Response:" + response);
                }
                return response;
            }
        }

        /// <summary>
        /// Appends each chunk from Read or ReadLine, then searches the whole accumulated text with
        /// ordinal comparison. This means a marker split across two reads is still found.
        /// </summary>
        private string ReadUntilEndOfResponse(List<string> endOfContentIndicators, bool readByLines = true, int timeoutSafety = 0, bool retry = true)
        {
            var dataRead = new StringBuilder();
            bool isDone = false;
            try
            {
                while (!isDone)
                {
                    if (!readByLines)
                    {
                        dataRead.Append(_communication.Read());
                    }
                    else
                    {
                        dataRead.Append(_communication.ReadLine());
                    }
                    // The timeout grows by timeoutSafety after every read and is restored by the
                    // caller once the response has been read. For example, 1000 ms with a safety of 200
                    // becomes 1600 ms after three reads.
                    _communication.TimeOut = _communication.TimeOut + timeoutSafety;
                    foreach (var endOfContentIndicator in endOfContentIndicators)
                    {
                        if (dataRead.ToString().IndexOf(endOfContentIndicator, StringComparison.Ordinal) != -1)
                        {
                            isDone = true;
                        }
                    }
                }
                // Once a marker is seen, anything still buffered after it is thrown away.
                _communication.Flush();
                return dataRead.ToString();
            }
            catch (Exception e)
            {
                // A timeout with some data already received is resumed through RetryRead; one with
                // no data flushes, logs and returns an empty string.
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
                Logger.Error(e, "Error while reading until end of response.Could not get any data from com port likely timed out");
                return string.Empty;
            }
        }
        private string RetryRead(StringBuilder dataRead, List<string> endOfContentIndicators, bool readByLines = true, int timeoutSafety = 0)
        {
            Logger.Info("Timed out when reading Meta data response. Retrying read again");
            // The read is tried up to three more times, one second apart, until an end marker is
            // reached; the data of every try is kept.
            var retryResult = new StringBuilder();
            // ExecuteAndCapture records the failure of the last attempt instead of throwing it, so
            // control always reaches the check below.
            Policy.Handle<Exception>().WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(1)).ExecuteAndCapture(() =>
            {
                // retry: false makes the nested read return its partial data instead of starting
                // another RetryRead.
                retryResult.Append(ReadUntilEndOfResponse(endOfContentIndicators, readByLines, timeoutSafety, retry: false));
                // The check uses the original text together with all retried text, because the
                // marker may arrive in a later attempt or be split across them.
                if (!endOfContentIndicators.Exists(i => (dataRead.ToString() + retryResult).Contains(i)))
                {
                    throw new TimeoutException("End of response not reached.");
                }
            });
            dataRead.Append(retryResult);
            foreach (var endOfContentIndicator in endOfContentIndicators)
            {
                if (dataRead.ToString().Contains(endOfContentIndicator))
                {
                    Logger.Info("Reached end of response after retrying.");
                    return dataRead.ToString();
                }
            }
            // When no marker was found, all partial data is discarded and an empty string is
            // returned.
            Logger.Info("Could not get data after retrying read. Returning empty string.");
            return string.Empty;
        }
    }
}
