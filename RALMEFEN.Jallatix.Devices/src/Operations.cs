/*
 * Exposes a gauge's device operations, data-source calibration and calibration through one object.
 * Most public members build a command with the injected command builder (command id, get/set/clear
 * access, optional payload, optional argument) and execute it at once, blocking the calling thread
 * until a response returns. Responses are read from their Data value, and a null Data is treated
 * as nothing returned. Calibration dates are converted to the device's unsigned-integer time form.
 * The calibration-info summary is built once from the injected configuration and then reused.
 * Writing a file is an open, chunks, finish command sequence, while reading one drains a
 * GaugeFileReader until it reports completion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using NLog;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using RALMEFEN.Devices.Factory;
using TypedUnits;
using ICalibrationInfo = RALMEFEN.Jallatix.Devices.Interfaces.ICalibrationInfo;

namespace RALMEFEN.Jallatix.Devices;

internal class Operations : IOperations, IDataSourceCalibration, ICalibration
{
    private static Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly ICommandBuilder _commandBuilder;
    private readonly Configuration _configuration;
    /// <summary>
    /// Set with an 'as' cast, so it is null when the supplied device is not an
    /// IExtendedMeasuringDevice; every member that reads its Id or units needs such a device.
    /// </summary>
    private readonly IExtendedMeasuringDevice _measuringDevice;
    /// <summary>
    /// Filled only by GetCalibrationInfo on first access, and never reset inside this class.
    /// </summary>
    private ICalibrationInfo _calibrationInfo;

    public bool SyncSystemTimeOnConnect { get; set; }
    public IDeviceAccess DeviceAccess { get; }

    internal Operations(ICommandBuilder commandBuilder, IMeasuringDevice measuringDevice, Configuration configuration)
    {
        _commandBuilder = commandBuilder;
        _measuringDevice = measuringDevice as IExtendedMeasuringDevice;
        _configuration = configuration;
        DeviceAccess = new DeviceAccess(commandBuilder);
    }


    public void SetBootloaderMode()
    {
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.BOOTLOADERMODE, EAccess.Set, null, null));
    }

    public void SetTime(DateTime time)
    {
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.TIME, EAccess.Set, new object[] { Configuration.DateTimeToUInt(time) }, null));
    }

    public Dictionary<DateTime, Amount> GetOverloads()
    {
        // The device first reports how many overload records it holds; when Data is null no
        // records are requested and an empty dictionary is returned.
        IResponse r = _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.NUMBEROFOVERLOADS, EAccess.Get, null, Convert.ToByte(_measuringDevice.Id)));
        Dictionary<DateTime, Amount> overloads = new Dictionary<DateTime, Amount>();
        if (r.Data != null)
        {
            uint count = Convert.ToUInt32(r.Data);
            for (int i = 0; i < count; i++)
            {
                // A fresh command is built for each record, and the record index is appended to
                // its ByteBlock payload so request i asks for record i; Convert.ToByte throws
                // OverflowException once the index passes 255.
                var command = _commandBuilder.Build(EDf3Command.OVERLOADRECORD, EAccess.Get, null, Convert.ToByte(_measuringDevice.Id));
                if (command.Data is ByteBlock block)
                {
                    block.Append(Convert.ToByte(i));
                }

                var result = _commandBuilder.Execute(command).Data as object[];
                // Only a three-element reply is used: element 1 is the distance in the gauge's
                // base unit and element 2 is the timestamp, while element 0 is ignored; any other
                // reply shape is skipped silently.
                if (result != null && result.Length == 3)
                {
                    var distance = new Amount(Convert.ToSingle(result[1]), _measuringDevice.GaugeBaseUnit).ConvertedTo(_measuringDevice.BaseUnit);
                    // Records sharing a timestamp keep the later record's value.
                    overloads[Configuration.UIntToDateTime(Convert.ToUInt32(result[2]))] = distance;
                }
            }
        }

        return overloads;
    }

    public void ClearOverload()
    {
        // Writing a record count of zero is what clears the stored overloads.
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.NUMBEROFOVERLOADS, EAccess.Set, new object[] { 0 }, Convert.ToByte(_measuringDevice.Id)));
    }

    public int ActiveTestSlot()
    {
        IResponse r = _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.ACTIVE_TEST_NUMBER, EAccess.Get, null, null));
        if (r.Data != null)
        {
            return Convert.ToInt32(r.Data);
        }

        // -1 means the device returned no slot number.
        return -1;
    }

    public void SetActiveTestSlot(int slotNo)
    {
        // The slot number is sent as a single byte, so values outside 0 to 255 throw
        // OverflowException before anything is sent.
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.ACTIVE_TEST_NUMBER, EAccess.Set, new object[] { Convert.ToByte(slotNo) }, null));
    }

    public void ResetTestConfiguration(int testNumber)
    {
        // This code triggers a reset of a specific test, it doesnt read it
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.ACTIVE_TEST_NUMBER, EAccess.Clear, null, Convert.ToByte(testNumber)));
        // big delay required here due to gauge doing an internal switch to a new test id
        System.Threading.Thread.Sleep(200);
    }

    public void Recover(ERecover recoverOption)
    {
        // The option's integer value is narrowed to one byte.
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.RECOVER, EAccess.Set, new object[] { Convert.ToByte((int)recoverOption) }, Convert.ToByte(_measuringDevice.Id)));
    }

    public string Read(string file)
    {
        var data = new StringBuilder();
        // The file name is passed as the command argument, and the reply's Data holds the file
        // length.
        IResponse r = _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.EXPORT_FILE_FROM_DEVICE, EAccess.Get, null, file));
        if (r.Data != null)
        {

            var length = Convert.ToInt32(r.Data);
            // A length of zero or less returns an empty string without starting the reader.
            if (length > 0)
            {
                var reader = new GaugeFileReader(length, _measuringDevice as ExtendedMeasuringDeviceBase);
                try
                {

                    var block = reader.Start(0);
                    // Each pass drains whatever strings the block yields, and the loop repeats
                    // until the reader marks the block completed.
                    do
                    {
                        foreach (var s in block.GetConsumingEnumerable())
                        {
                            data.Append(s);
                        }
                    } while (!block.IsCompleted);
                }
                catch (System.Exception e)
                {
                    // A read failure is logged and passed on to the caller.
                    Logger.Debug(e, "Error occured while reading data from " + file);
                    throw;
                }
                finally
                {
                    // The reader is stopped whether the read succeeds or throws.
                    reader.Stop();
                }
            }
        }
        return data.ToString();
    }

    public bool Write(string file, byte[] encodedData)
    {
        bool success = true;
        // Any exception at any stage yields false; a failure after the open step leaves the
        // transfer without its finish command.
        try
        {
            // The trailing argument selects the transfer step: 1 opens it with the UTF-8 file
            // name, 2 sends a chunk, and 3 finishes it. For example, 500 bytes go out as chunks of
            // 240, 240 and 20.
            _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.IMPORT_FILE_TO_DEVICE, EAccess.Set, new object[] { Encoding.UTF8.GetBytes(file) }, 1));
            foreach (var chunk in Split(encodedData, 240))
            {
                _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.IMPORT_FILE_TO_DEVICE, EAccess.Set, new object[] { chunk }, 2));
            }

            // Pause for 250 ms to let the device flush out the File.
            System.Threading.Thread.Sleep(250);
            _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.IMPORT_FILE_TO_DEVICE, EAccess.Set, null, 3));
        }
        catch (System.Exception e)
        {
            Logger.Debug(e, "Error while writing data to device file - " + file);
            success = false;
        }
        return success;
    }

    public bool FormatMemory()
    {
        bool success = true;
        try
        {
            // This sends the same command that Recover sends, with option value 2, but exceptions
            // are logged and turned into false instead of propagating.
            _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.RECOVER, EAccess.Set, new object[] { Convert.ToByte(2) }, Convert.ToByte(_measuringDevice.Id)));
        }
        catch (System.Exception e)
        {
            Logger.Debug(e, "Error while formatting the memory");
            success = false;
        }
        return success;
    }

    public bool Write(string file, string data)
    {
        // The text is sent as UTF-8 bytes through the byte-array overload.
        return Write(file, Encoding.UTF8.GetBytes(data));
    }

    public void Reboot()
    {
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.REBOOTDEVICE, EAccess.Set, null, null));
    }

    public void Sleep()
    {
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.SLEEP, EAccess.Set, null, null));
    }


    public event EventHandler CalibrationInitiated;
    public event EventHandler CalibrationCompleted;

    public IUserPromptRequest<string, bool> UserPrompt { get; set; }

    /// <summary>
    /// Returns the cached object, so later device or configuration changes do not show up in it.
    /// </summary>
    public ICalibrationInfo CalibrationInfo => GetCalibrationInfo();

    /// <summary>
    /// These calibration properties are not cached: each get or set is a device round trip.
    /// </summary>
    public int TotalCalibrationPoints
    {
        get => GetCalibrationPointCount();
        set => SetCalibrationCount(value);
    }

    public string Unit
    {
        get => GetUnit();
        set => SetUnit(value);
    }

    public float ScaleFactor
    {
        get => GetScaleValue(EDf3Command.SCALING_FACTOR);
        set => SetScaleValue(EDf3Command.SCALING_FACTOR, value);
    }

    public float ScaleOffset
    {
        get => GetScaleValue(EDf3Command.SCALING_OFFSET);
        set => SetScaleValue(EDf3Command.SCALING_OFFSET, value);
    }


    private void SetCalibrationCount(int count)
    {
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.CALIBRATIONPOINTSCOUNT, EAccess.Set, new object[] { count }, null));
    }

    private int GetCalibrationPointCount()
    {
        var response = _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.CALIBRATIONPOINTSCOUNT, EAccess.Get, null, null));
        // Convert.ToInt32 turns a null Data into 0, so a device that returns nothing reads as zero
        // points.
        return Convert.ToInt32(response.Data);
    }

    private void SetUnit(string unit)
    {
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.CALIBRATIONUNIT, EAccess.Set, new object[] { unit }, null));
    }

    private string GetUnit()
    {
        // Unlike the other calibration reads, this request passes the device Id as its argument; a
        // null Data gives null instead of an empty string.
        return _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.CALIBRATIONUNIT, EAccess.Get, null, _measuringDevice.Id)).Data?.ToString();
    }

    private void SetScaleValue(EDf3Command command, float value)
    {
        _commandBuilder.Execute(_commandBuilder.Build(command, EAccess.Set, new object[] { value }, null));
    }

    private float GetScaleValue(EDf3Command command)
    {
        var response = _commandBuilder.Execute(_commandBuilder.Build(command, EAccess.Get, null, null));
        // A null Data converts to 0.
        return Convert.ToSingle(response.Data);
    }

    private ICalibrationInfo GetCalibrationInfo()
    {
        if (_calibrationInfo == null)
        {
            // These values are read only on the first access; SetCalibrationDate and
            // SetCalibrationDue write to the device and do not touch this cached object.
            var lastCalibrationDate = _configuration.LastCalibrationDate;
            var calibrationDueDate = _configuration.CalibrationDueDate;
            var dueDaysForCalibrationWarning = _configuration.DueDaysForCalibrationWarning;

            _calibrationInfo = new CalibrationInfo(lastCalibrationDate, calibrationDueDate, dueDaysForCalibrationWarning);
        }
        return _calibrationInfo;
    }

    protected virtual void OnCalibrationInitiated()
    {
        // The null-conditional call makes raising the event a no-op when no handler is attached.
        CalibrationInitiated?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void OnCalibrationCompleted()
    {
        CalibrationCompleted?.Invoke(this, EventArgs.Empty);
    }

    public void Initiate()
    {
        // This always throws NotSupportedException; calibration here is done by writing points and
        // then calling SetCompleted.
        throw new NotSupportedException("DF3 doesn't support internal calibration");
    }
    public void SetCompleted(DateTime nextCalibrationDate)
    {
        // The current time is stored as the last calibration date and the given date as the due date.
        SetCalibrationDate(DateTime.Now);
        // The last-calibration date is written before the due date, as two separate device
        // commands.
        SetCalibrationDue(nextCalibrationDate);
    }
    public void SetCalibrationDate(DateTime dateTime)
    {
        SetDate(EDf3Command.LASTCALIBRATIONDATE, dateTime);
    }
    public void SetCalibrationDue(DateTime dateTime)
    {
        SetDate(EDf3Command.CALIBRATIONDUEDATE, dateTime);
    }
    public void SetCalibrationDueWarning(int numberOfDays)
    {
        // This changes only the configuration, sends nothing to the device, and does not update
        // calibration info that is already cached.
        _configuration.DueDaysForCalibrationWarning = numberOfDays;
    }
    public void SetDate(EDf3Command command, DateTime dateTime)
    {
        var time = Configuration.DateTimeToUInt(dateTime);
        _commandBuilder.Execute(_commandBuilder.Build(command, EAccess.Set, new object[] { time }, null));
    }

    public CalibrationPoint GetCalibrationPoint(int pointNo)
    {
        CalibrationPoint calibrationPoint = null;
        // Null is returned when the response is not a ModbusCommandResponse, when Data is null, or
        // when Data is not an object array; the array is read as point id, true value and measured
        // value, and fewer than three elements throws IndexOutOfRangeException.
        if (_commandBuilder.Execute(_commandBuilder.Build(EDf3Command.CALIBRATIONPOINT, EAccess.Get, null, Convert.ToByte(pointNo))) is ModbusCommandResponse<EDf3Command> response)
        {
            if (response.Data != null)
            {
                if (response.Data is object[] result)
                {
                    calibrationPoint = new CalibrationPoint
                    {
                        PointId = Convert.ToInt32(result[0]),
                        TrueMeasurement = Convert.ToSingle(result[1]),
                        MeasuredValue = Convert.ToSingle(result[2])
                    };
                }
            }
        }
        return calibrationPoint;
    }
    public void SetCalibrationPoint(CalibrationPoint calibrationPoint)
    {
        // PointId is narrowed to one byte, so ids above 255 throw OverflowException before the
        // command is sent.
        _commandBuilder.Execute(_commandBuilder.Build(EDf3Command.CALIBRATIONPOINT, EAccess.Set, new object[] { Convert.ToByte(calibrationPoint.PointId), calibrationPoint.TrueMeasurement, calibrationPoint.MeasuredValue }, null));
    }

    /// <summary>
    /// Chunks are produced lazily. With 500 bytes and size 240, offsets 0, 240 and 480 yield 240,
    /// 240 and 20 bytes, then offset 720 stops the loop. Empty data yields no chunks.
    /// </summary>
    public IEnumerable<byte[]> Split(byte[] data, int chunkSize)
    {
        var offset = 0;
        while (offset < data.Length)
        {
            var remaining = Math.Min(chunkSize, data.Length - offset);
            var chunk = new byte[remaining];
            Buffer.BlockCopy(data, offset, chunk, 0, remaining);
            yield return chunk;
            offset = offset + chunkSize;
        }
    }
}
