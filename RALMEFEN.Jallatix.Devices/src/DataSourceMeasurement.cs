/*
 * Measurement for a data source reached through a command builder, using Df3 commands addressed by
 * the device id converted to a byte. It reads the current value, applies zero resets, and can
 * refresh the attached sources of a shared gauge reader. Zero options are mapped through the
 * virtual GetZeroOption; a source attached to a Df3 device uses that device's measurement's
 * mapping instead. Data collection calls always throw here and are left to the main measurement
 * module.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Test.Creation;
using System;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    public class DataSourceMeasurement : RALMEFEN.Jallatix.Devices.Interfaces.IDataSourceMeasurement, RALMEFEN.Devices.IMeasurement
    {
        protected IExtendedMeasuringDevice MeasuringDevice { get; }
        protected internal GaugeReader GaugeReader { get; private set; }
        protected internal ICommandBuilder CommandBuilder { get; }

        public bool IsPrimary { get; set; }

        public RALMEFEN.Devices.IMeasuringEvents MeasuringEventSink { get; set; }

        /// <summary>
        /// Sets RetryCount only when the command is a ModbusCommand of the given enum type. The
        /// same instance is returned in every case, so other command types pass through unchanged.
        /// </summary>
        protected RALMEFEN.Devices.ICommand GetRetryCommand<T>(RALMEFEN.Devices.ICommand command, int retryCount) where T : System.Enum
        {

            if (command is  ModbusCommand<T>)
            {
                var cmd = command as ModbusCommand<T>;
                cmd.RetryCount = retryCount;
            }
            return command;
        }

        /// <summary>
        /// Maps a zero option to the byte sent with ZERO: ArbitraryReading becomes 1, FreshReading
        /// 3 and GlobalZeroOffset 4. Any other value throws; the initial 4 is always overwritten or
        /// never returned.
        /// </summary>
        protected virtual Byte GetZeroOption(EZero resetOption)
        {
            Byte option = 4;
            switch (resetOption)
            {
                case EZero.ArbitraryReading:
                    option = 1;
                    break;
                case EZero.FreshReading:
                    option = 3;
                    break;
                case EZero.GlobalZeroOffset:
                    option = 4;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(resetOption), resetOption, null);
            }

            return option;
        }
        public virtual void UpdateAttachedDataSources()
        {
            // Required only in case Df3 or DfGs as these device
            // are added later as attached data sources.
            GaugeReader?.ResetDataSources();
        }
        public virtual Amount GetCurrentReading(string dsName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads TRUEMEASUREMENT with one retry and converts the reply data to a float. It returns
        /// a packet keyed by the integer value of QuantityType as text; for example, a quantity
        /// type of 3 gives the key "3".
        /// </summary>
        public virtual RALMEFEN.Devices.IReadingPacket GetCurrentReading()
        {
            var command = CommandBuilder.Build(EDf3Command.TRUEMEASUREMENT, EAccess.Get, null, Convert.ToByte(MeasuringDevice.Id));
            var value = Convert.ToSingle((CommandBuilder.Execute(GetRetryCommand<EDf3Command>(command,1)) as RALMEFEN.Devices.IResponse).Data);
            return new RALMEFEN.Devices.ReadingPacket(((int)MeasuringDevice.QuantityType).ToString(), MeasuringDevice.MeasurementToAmount(value));
        }

        /// <inheritdoc />
        public void Reset()
        {
            // A plain reset uses the global zero offset.
            Reset(EZero.GlobalZeroOffset);
        }
        /// <inheritdoc />
        public void ResetReading()
        {
            // Resetting the reading uses the arbitrary-reading option.
            Reset(EZero.ArbitraryReading);
        }

        /// <summary>
        /// The explicit interface version with an int interval also always throws.
        /// </summary>
        void RALMEFEN.Devices.IMeasurement.StartDataCollection(int interval)
        {
            throw new NotSupportedException("Only main measurement module can start or ");
        }

        /// <summary>
        /// Always throws; overriding classes supply data collection.
        /// </summary>
        public virtual void StartDataCollection(double interval)
        {
            throw new NotSupportedException("Only main measurement module can start or ");
        }

        public virtual void StopDataCollection()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The byte option is first taken from this instance's GetZeroOption, so unsupported
        /// options throw before anything is sent.
        /// </summary>
        public virtual void Reset(EZero resetOption)
        {
            var dataSourceId = Convert.ToByte(MeasuringDevice.Id);
            Byte freshReading = GetZeroOption(resetOption);
            // For a source attached to a Df3 device, the Df3's measurement decides the byte when
            // it is a DataSourceMeasurement. Because GetZeroOption is virtual, an override on that
            // measurement changes what is sent for this source.
            if (MeasuringDevice is IDf3AttachedDataSource)
            {
                if ((MeasuringDevice as RALMEFEN.Jallatix.Devices.Interfaces.IDf3AttachedDataSource).Device is RALMEFEN.Jallatix.Devices.Interfaces.IExtendedMeasuringDevice)
                {
                    var df3 = (MeasuringDevice as IDf3AttachedDataSource).Device as RALMEFEN.Jallatix.Devices.Interfaces.IExtendedMeasuringDevice;
                    if(df3.Measurement is DataSourceMeasurement)
                    {
                        freshReading = (df3.Measurement as DataSourceMeasurement).GetZeroOption(resetOption);
                    }
                }
            }
            // ZERO is always addressed to this source's own id, whichever mapping chose the option
            // byte.
            CommandBuilder.Execute(CommandBuilder.Build(EDf3Command.ZERO, EAccess.Set, new object[] { freshReading }, dataSourceId));
        }

        /// <summary>
        /// Stores the device, the command builder and the gauge reader; the gauge reader may be
        /// null, which UpdateAttachedDataSources tolerates.
        /// </summary>
        public DataSourceMeasurement(IExtendedMeasuringDevice measuringDevice, ICommandBuilder commandBuilder, GaugeReader gaugeReader)
        {
            MeasuringDevice = measuringDevice;
            CommandBuilder = commandBuilder;
            GaugeReader = gaugeReader;
        }
    }

}
