/*
 * Receives a file exported from the device in block mode and passes it on as string chunks. Three
 * polling loops share queues and the _startCollection flag. OnReadingCollection reads raw data in
 * 1024-sized reads into _readBufferQueue, and ConstructFrames cuts that byte stream into
 * length-prefixed frames for _frameBufferQueue. ProcessFrames parses each frame as a Modbus
 * response and adds the file text to _readingsQueue. The file is complete once the received text
 * length reaches the size given to the constructor, and then adding to the readings queue is
 * closed.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RALMEFEN.Jallatix.Devices
{
    internal class GaugeFileReader : GaugeReaderBase<String>
    {
        /// <summary>
        /// Characters still expected; the length of each export chunk is subtracted. For example,
        /// 2500 with chunks of 1000, 1000 and 500 ends at 0 and completes the queue.
        /// </summary>
        int _fileSize;
        protected override void ProcessFrames()
        {
            do
            {
                // Sleeps 10 ms when no frame is waiting, and keeps draining frames after
                // collection stops.
                if (_frameBufferQueue.TryDequeue(out var frame))
                {
                    var commandResponse = ModbusCommand<EDf3Command>.Parse(frame) as ModbusCommandResponse<EDf3Command>;

                    if (!commandResponse.HasError)
                    {
                        // Only export-file responses carry file data; other successful responses
                        // are dropped.
                        if (commandResponse.ModbusCommand == EDf3Command.EXPORT_FILE_FROM_DEVICE)
                        {
                            // Once adding is completed, further frames are dequeued and discarded.
                            if (!_readingsQueue.IsAddingCompleted)
                            {
                                try
                                {
                                    // The file text is the second element of the parsed data
                                    // array.
                                    var stringData = ((object[])commandResponse.Data)[1].ToString();
                                    _fileSize -= stringData.Length;

                                    _readingsQueue.Add(stringData);

                                    if(_fileSize <= 0)
                                    {
                                        _readingsQueue.CompleteAdding();
                                        // Leaves the loop as soon as the file is complete, even if
                                        // collection is still running.
                                        break;
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Logger.Debug(ex, "Error occured while creating IReadingPacket in BLOCK file Mode");
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.Debug(commandResponse.Exception, "Error occured during collecting of BURST mode data");
                    }
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
            while (_startCollection || _frameBufferQueue.Count > 0);
            Logger.Debug($"Exiting ProcessFrame() with buffer count {_frameBufferQueue.Count}");
        }
        protected override void ConstructFrames()
        {
            var tempBuffer = new List<byte>();
            var frameLengthPosition = 2; //From where the Frame length bytes are available
            do
            {
                if (_readBufferQueue.TryDequeue(out var result))
                {
                    // Bytes left over from an incomplete frame stay at the front of tempBuffer and
                    // are joined with the next chunk.
                    tempBuffer.AddRange(result);
                    var startIndex = 0;
                    var bufferSize = tempBuffer.Count;
                    // At least four bytes must be present before a length is read.
                    if (bufferSize > 3)
                    {
                        do
                        {
                            // Frame length is 3 + N + 1, where N is the byte at offset 2; for
                            // example, N = 5 gives a 9-byte frame. An incomplete frame stops the
                            // scan until more bytes arrive.
                            var frameLength = 3 + Convert.ToInt32(tempBuffer[startIndex + frameLengthPosition]) + 1;
                            if (startIndex + frameLength > bufferSize)
                            {
                                break;
                            }
                            _frameBufferQueue.Enqueue(tempBuffer.GetRange(startIndex, frameLength).ToArray());
                            startIndex += frameLength;
                        }
                        while (startIndex + frameLengthPosition < bufferSize);
                        // Only complete frames are removed. The inner loop also stops once the
                        // next frame's length byte is not yet in the buffer.
                        tempBuffer.RemoveRange(0, startIndex);
                    }
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
            while (_startCollection || _readBufferQueue.Count > 0);
            Logger.Debug($"Exiting frame construction with buffer count {_readBufferQueue.Count}");
        }

        protected override void OnReadingCollection()
        {
            Logger.Debug("Initiating block read");
            do
            {
                try
                {
                    if (Communication.IsOpen)
                    {
                        try
                        {
                            var readData = Communication.Read(1024);
                            _readBufferQueue.Enqueue(readData);
                        }
                        catch (TimeoutException ex)
                        {
                            // A read timeout just means no data yet, so it waits 10 ms and tries
                            // again.
                            Thread.Sleep(10);
                            Logger.Trace(ex, "Timeout exception on reading data @ DC MODE");
                        }
                    }
                    else
                    {
                        Logger.Error($"Coudn't collect the further data as {Communication.Connection.Connection} is closed");
                        // A closed connection ends collection at once.
                        break;
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Debug(ex, "Error occured while CollectSerialPortReadings");
                }
            }
            while (_startCollection);

            try
            {
                // Clears the flag when the connection is closed, so the frame and processing loops
                // stop once their queues are drained.
                if (!Communication.IsOpen)
                {
                    _startCollection = false;
                }

                Logger.Info("Clear the Readings Buffer");
            }
            catch (System.Exception ex)
            {
                Logger.Debug(ex, "Error occured while issuing disconnect event and clearing all the buffers.");
            }
            Logger.Debug($"Data Collection (DC MODE) successfully completed and exited. Unprocessed buffer contains {_readBufferQueue.Count} bytes and {_frameBufferQueue.Count} frames");
        }

        public GaugeFileReader(int fileSize, ExtendedMeasuringDeviceBase primaryModule) : base(primaryModule)
        {
            _fileSize = fileSize;
        }
    }
}
