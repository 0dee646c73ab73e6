/*
 * Turns queued Modbus frames into timed force and position readings for a TCM gauge. It runs until
 * collection stops and the frame queue is drained, or until a stop-test response arrives.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using StandardUnits;
using System;
using System.Collections.Generic;
using System.Linq;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    /// <summary>
    /// A TCM Data acquisition reader class.
    /// </summary>
    public class TCMGaugeReader : GaugeReader
    {
        /// <summary>
        /// Update the forceGauge reading buffer from the available frames buffer
        /// </summary>
        protected override void ProcessFrames()
        {
            // The first map entry supplies the force unit and descriptor, and the second supplies
            // the position. The map is expected to hold at least two entries, and a null second
            // value drops position readings.
            var modbusDevice = DataSourceMeasuringDeviceMap.ElementAt(0).Value;
            var pidDevice = DataSourceMeasuringDeviceMap.ElementAt(1).Value;
            do
            {
                // Keeps looping while collection is on, taking frames as they arrive; frames that
                // do not parse to a Modbus response are skipped.
                if (_frameBufferQueue.TryDequeue(out byte[] data))
                {
                    if (ModbusCommand<ETcmModbusCommand>.Parse(data) is ModbusCommandResponse<ETcmModbusCommand> modbusCommandResponse)
                    {
                        if (!modbusCommandResponse.HasError)
                        {
                            if (modbusCommandResponse.ModbusCommand == ETcmModbusCommand.SteamData)
                            {
                                if (!_readingsQueue.IsAddingCompleted)
                                {
                                    try
                                    {
                                        // Stream frames carry elapsed time in milliseconds, force
                                        // and, when a position device exists, position. For
                                        // example, values 1500, 2.5 and 10.0 give 1500 ms, 2.5 in
                                        // the force gauge's base unit and 10.0 in the position
                                        // gauge's base unit.
                                        object[] frameValues = (object[])modbusCommandResponse.Data;
                                        var time = new Amount(Convert.ToUInt32(frameValues[0]), TimeUnits.MilliSecond);
                                        var force = new Amount(Convert.ToSingle(frameValues[1]), modbusDevice.GaugeBaseUnit);
                                        var readings = new KeyValuePair<string, Amount>[]
                                        {
                                            new KeyValuePair<string, Amount>(MeasurementBase.TimeIdentifier, time),
                                            new KeyValuePair<string, Amount>(modbusDevice.DataSourceDescriptorId,force),
                                        };
                                        _lastReading = new StagedReadingPacket(readings);

                                        if (pidDevice != null)
                                        {
                                            var position = new Amount(Convert.ToSingle(frameValues[2]), pidDevice.GaugeBaseUnit);
                                            _lastReading.Readings.Add(pidDevice.DataSourceDescriptorId, position);
                                        }
                                        Logger.Trace(_lastReading.ToString);
                                        _readingsQueue.Add(_lastReading);
                                    }
                                    catch (System.Exception e)
                                    {
                                        // A bad frame completes the readings queue. Every later
                                        // stream frame is then skipped by the IsAddingCompleted
                                        // check, and consumers see the end of data.
                                        _readingsQueue.CompleteAdding();
                                        Logger.Debug(e, "Error occured while creating IReadingPacket in BURST Mode");
                                    }
                                }
                            }
                            else if (modbusCommandResponse.ModbusCommand != ETcmModbusCommand.StopTest)
                            {
                                Logger.Debug($"Received response for {modbusCommandResponse.ModbusCommand} which cannot be processed!!!");
                            }
                            else
                            {
                                // A stop-test response raises the stop event and leaves the loop
                                // at once, even if frames are still queued.
                                OnTestStopped(ETestEvent.None);
                                break;
                            }
                        }
                        else
                        {
                            Logger.Debug(modbusCommandResponse.Exception, "Error occured during collecting of BURST mode data");
                        }
                    }

                }
            } while (_startCollection || _frameBufferQueue.Count > 0);
            Logger.Debug($"Exiting ProcessFrame() with buffer count {_frameBufferQueue.Count}");
        }

        protected internal TCMGaugeReader(ExtendedMeasuringDeviceBase primaryModule) : base(primaryModule)
        {
        }
    }
}
