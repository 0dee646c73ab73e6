/*
 * Builds a fixed chain of test stages from data source descriptors, binds the test to one
 * measuring device, and drives data collection on that device. The constructor fills the stages
 * with disabled defaults and links them from StartStage. Configure must run before Start, Pause,
 * Resume or Stop, because only MapMeasuringDevice sets the device those methods use. When
 * ConfigureDevice is set, Configure pushes each stage's settings to the device in chain order.
 * DownloadFrom walks the same chain to read the settings back. CopyFrom gives a copy its own stage
 * objects, and the copy must be configured again before it can start.
 */
using NLog;
using Zenletix.DualColumn.CommunicationLib;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Jallatix.Devices.Test;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using RALMEFEN.Test.Creation;
using System;
using System.Linq;
using StandardUnits;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    /// <summary>
    /// Base test object for all test setups
    /// </summary>
    public abstract class DfTestBase : MtmTest<IDevice>, ICloneable
    {
        protected static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Device whose measurement the test runs on. It is chosen in MapMeasuringDevice and stays
        /// null until Configure succeeds, so every control method checks it first.
        /// </summary>
        protected IMeasuringDevice _measuringDevice;

        /// <summary>
        /// Derived classes supply the copy. CopyFrom fills the stages, settings and processor of a
        /// new instance from an existing one.
        /// </summary>
        public abstract object Clone();

        /// <summary>
        /// Gets or sets the test run data sources.
        /// </summary>
        /// <value>
        /// The Test Run data sources.
        /// </value>
        public DataSourceDescriptor[] ExecutionDataSources { get; set; }

        /// <summary>
        /// Gets the test data sources.
        /// </summary>
        /// <value>
        /// The test data sources.
        /// </value>
        public DataSourceDescriptor[] DataSources { get; private set; }

        /// <summary>
        /// Gets or sets the test processor.
        /// </summary>
        /// <value>
        /// The test processor.
        /// </value>
        public DfTestProcessor TestProcessor { get; protected set; }

        /// <summary>
        /// Gets or sets the DataRate test stage.
        /// </summary>
        /// <value>
        /// The DataRate test stage.
        /// </value>
        public MtmStageInitializeDataRate DataRateStage { get; protected set; }

        /// <summary>
        /// Gets or sets the Filter test stage.
        /// </summary>
        /// <value>
        /// The Filter test stage.
        /// </value>
        public MtmStageInitializeFilter FilterStage { get; protected set; }

        /// <summary>
        /// Gets or sets the Zero test stage.
        /// </summary>
        /// <value>
        /// The Zero test stage.
        /// </value>
        public MtmStageInitializeZero ZeroStage { get; protected set; }

        /// <summary>
        /// Gets or sets the StartCondition test stage.
        /// </summary>
        /// <value>
        /// The StartCondition test stage.
        /// </value>
        public MtmStageStartCondition StartConditionStage { get; protected set; }

        /// <summary>
        /// Gets or sets the LoadAveraging test stage.
        /// </summary>
        /// <value>
        /// The LoadAveraging test stage.
        /// </value>
        public MtmStageLoadAveraging LoadAveragingStage { get; protected set; }

        /// <summary>
        /// Gets or sets the Limit test stage.
        /// </summary>
        /// <value>
        /// The Limit test stage.
        /// </value>
        public MtmStageMachineDriveWithStopCondition LimitStage { get; protected set; }

        /// <summary>
        /// Gets or sets the AutoReturn test stage.
        /// </summary>
        /// <value>
        /// The AutoReturn test stage.
        /// </value>
        public MtmStageMachineReturn AutoReturnStage { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device should be configured.
        /// </summary>
        /// <value>
        ///   <c>true</c> if device configured; otherwise, <c>false</c>.
        /// </value>
        public bool ConfigureDevice { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [use device force for teminate condition].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use device force for temination condition]; otherwise, <c>false</c>.
        /// </value>
        public bool UseGaugeStopCondition { get; set; }

        /// <summary>
        /// Sets measuing device.
        /// </summary>
        /// <exception cref="CommunicationException">Cannot configure the test as required Test DataSources are not connected.</exception>
        private void MapMeasuringDevice(IDevice device)
        {
            // Fallback selection: the device itself, or null if it is not a measuring device. The
            // branches below may replace it with the device or with one of its attached data
            // sources.
            _measuringDevice = device as IMeasuringDevice;

            if (device is IMeasuringDevice mDevice)
            {
                // Reduces the device's base unit to a quantity, so it can be compared with
                // EQuantity.Extension.
                var unitType = UnitTypeMapper.FromUnitType(mDevice.BaseUnit.UnitType);

                // ZeroStage must already exist here, so the stages must have been built by the
                // constructor or CopyFrom. A primary extension source in the zero stage selects
                // this branch.
                if (ZeroStage.DataSources.Keys.Any(p => p.IsPrimaryExtension))  // UIMode
                {
                    if (unitType == EQuantity.Extension)
                    {
                        _measuringDevice = mDevice;
                    }
                }
                else if (ExecutionDataSources != null && ExecutionDataSources.Any()) // AutomationMode
                {
                    // A primary execution data source selects the device itself, unless its base
                    // unit is extension.
                    if (ExecutionDataSources.FirstOrDefault(p => p.IsPrimaryDataSource) != null)
                    {
                        if (unitType != EQuantity.Extension)
                        {
                            _measuringDevice = mDevice;
                        }
                        else
                        {
                            // For an extension-based device, the first attached data source is
                            // used instead. The device must be a TCMDevice here, or the cast
                            // throws InvalidCastException.
                            _measuringDevice = ((TCMDevice)mDevice).AttachedDataSources[0] as IMeasuringDevice;
                        }
                    }
                    else
                    {
                        // On specific DataSource set | check if the device is present in the Data Source set?
                        var datasourceDevice = (device.AttachedDataSources
                            .FirstOrDefault(p => ExecutionDataSources.Any(q => q.Name == p.Name)) as IMeasuringDevice);

                        if (datasourceDevice != null)
                        {
                            _measuringDevice = datasourceDevice;
                        }
                    }
                }
            }

            // The processor receives the selection before the null check, so it always holds the
            // same value as _measuringDevice, null included.
            TestProcessor.MeasuringDevice = _measuringDevice;

            if (_measuringDevice == null)
            {
                throw new CommunicationException("Cannot configure the test as required Test DataSources are not connected.");
            }
        }

        /// <summary>
        /// Initializes the test stages.
        /// </summary>
        private void InitializeStages()
        {
            // Sampling rate is 250 readings per second when any data source measures extension,
            // otherwise 100. A null DataSources also gives 100. Start turns this rate into the
            // collection period.
            var readingsPerSecond = DataSources == null ? 100 : DataSources.FirstOrDefault(p => p.QuantityType == EQuantity.Extension) == null ? 100 : 250;
            DataRateStage = new MtmStageInitializeDataRate
            {
                ReadingsPerSecond = Convert.ToInt16(readingsPerSecond)
            };

            FilterStage = new MtmStageInitializeFilter
            {
            };

            ZeroStage = new MtmStageInitializeZero
            {
                DataSources = new MtmZeroDataSources(new System.Collections.Generic.List<DataSourceDescriptor>(DataSources))
            };

            // First force or torque source, shared by the start condition, limit and detector. The
            // lines below read load.Unit, so DataSources must contain such a source.
            var load = DataSources.FirstOrDefault(p => p.QuantityType == EQuantity.Force || p.QuantityType == EQuantity.Torque);

            // The start condition is created disabled, with a threshold from Amount.DefualtOne in
            // the load's unit and a speed in the base speed unit.
            StartConditionStage = new MtmStageStartCondition
            {
                IsEnabled = false,
                DataSource = load,
                Value = DataSourceToMtmParameter(load, Amount.DefualtOne(load.Unit)),
                Speed = new MtmSpeedParameter(Amount.DefualtOne(BaseUnits.GetBaseUnit(EQuantity.Speed)))
            };

            LoadAveragingStage = new MtmStageLoadAveraging
            {
                IsEnabled = false,
                LoadAverageParameter = new LoadAverage
                {
                }
            };

            // The drive limit defaults to the same Amount.DefualtOne value on the load source. The
            // stage and its stop condition both start disabled.
            LimitStage = new MtmStageMachineDriveWithStopCondition(new MtmDriveLimit
            {
                DataSource = load,
                Limit = DataSourceToMtmParameter(load, Amount.DefualtOne(load.Unit)) // default value
            })
            {
                IsEnabled = false,
                TestStopCondition = new TestStopCondition
                {
                    Enabled = false
                }
            };

            // This is the only detector the base class adds. Configure reads Detectors[0] to set
            // gauge break detection, so any further detectors must come after it. It triggers on a
            // change of 1 as a percent of the current value.
            LimitStage.Detectors.Add(new MtmDetectorChange()
            {
                IsEnabled = false,
                ChangeType = MtmDetectorChange.EChangeType.PercentOfCurrentValue,
                Threshold = DataSourceToMtmParameter(load, Amount.DefualtOne(load.Unit)),
                ChangeValue = new MtmUnitlessParameter(new Amount(1, Unit.None)),
                DataSource = load
            });

            AutoReturnStage = new MtmStageMachineReturn
            {
                IsEnabled = false,
                DataSource = DataSources.FirstOrDefault(p => p.QuantityType == EQuantity.Extension)
            };

            // Links the stages after all of them exist, because each one becomes the Next of the
            // one before.
            ConnectStages();
        }

        /// <summary>
        /// Connects the stages.
        /// </summary>
        protected virtual void ConnectStages()
        {
            // Chain order: data rate, filter, zero, start condition, load averaging, limit, auto
            // return. Configure and DownloadFrom both follow Next in this order. Overrides can
            // change the chain, but StartStage must stay non-null.
            StartStage = DataRateStage;
            DataRateStage.Next = FilterStage;
            FilterStage.Next = ZeroStage;
            ZeroStage.Next = StartConditionStage;
            StartConditionStage.Next = LoadAveragingStage;
            LoadAveragingStage.Next = LimitStage;
            LimitStage.Next = AutoReturnStage;
        }

        /// <summary>
        /// Copies from test instance.
        /// </summary>
        /// <param name="testBase">The test base.</param>
        protected virtual void CopyFrom(DfTestBase testBase)
        {
            // Carries over settings and data sources. The data source arrays are shared by
            // reference, while the stages are cloned so edits to the copy do not reach the source
            // test.
            ConfigureDevice = testBase.ConfigureDevice;
            TcmMode = testBase.TcmMode;
            DataSources = testBase.DataSources;
            DataRateStage = testBase.DataRateStage.Clone() as MtmStageInitializeDataRate;
            FilterStage = testBase.FilterStage.Clone() as MtmStageInitializeFilter;
            ZeroStage = testBase.ZeroStage.Clone() as MtmStageInitializeZero;
            StartConditionStage = testBase.StartConditionStage.Clone() as MtmStageStartCondition;
            LoadAveragingStage = testBase.LoadAveragingStage.Clone() as MtmStageLoadAveraging;
            LimitStage = testBase.LimitStage.Clone() as MtmStageMachineDriveWithStopCondition;
            AutoReturnStage = testBase.AutoReturnStage.Clone() as MtmStageMachineReturn;
            // An existing processor is kept; otherwise a new one is bound to this instance.
            // _measuringDevice and UseGaugeStopCondition are not copied, so the copy must be
            // configured before it can start.
            if (TestProcessor == null)
            {
                TestProcessor = new DfTestProcessor(this);
            }
            ExecutionDataSources = testBase.ExecutionDataSources;
            // Relinks the chain so it runs through the cloned stages.
            ConnectStages();
        }

        /// <summary>
        /// Configures datasources in MtmTest before sharing it to methods.
        /// </summary>
        public override bool Configure(IDevice device, MtmStage stage = null)
        {
            // Base configuration runs first. MapMeasuringDevice then throws CommunicationException
            // if no usable measuring device is found, and the device settings are left unchanged.
            base.Configure(device, stage);

            MapMeasuringDevice(device);

            if (ConfigureDevice)
            {
                // Do-while walk from StartStage to the first stage whose Next is null, so
                // StartStage must not be null. A device that is not a Df3Device is passed on as
                // null.
                var currentStage = StartStage;

                do
                {
                    MtmStageToDf3Configuration.Configure(currentStage, device as Df3Device);
                    currentStage = currentStage.Next;
                }
                while (currentStage != null);
            }
            
            if (device is IMeasuringDevice mDevice)
            {
                if (mDevice.Measurement is IForceMeasurement measurement)
                {
                    // Gauge break detection is on only when the first limit detector is both
                    // enabled and set for auto detection.
                    measurement.UseGaugeBreakDetection = LimitStage.Detectors[0].IsEnabled && LimitStage.Detectors[0].AutoDetectionEnabled;
                    // Set only when the device's measurement is a force measurement; otherwise
                    // these flags are left as they were.
                    measurement.UseGaugeStopCondition = UseGaugeStopCondition;
                }
            }

            // Returns true whenever no exception was thrown.
            return true;
        }

        /// <summary>
        /// Starts this test.
        /// </summary>
        /// <exception cref="CommunicationException">Cannot start the test as no device is associated with the Test Run</exception>
        public override MtmStatus Start()
        {
            try
            {
                if (_measuringDevice != null)
                {
                    _logger.Debug("Intiating the test start. Reset test parameter...");

                    // Reset comes before the pre-start sequence, so it runs on cleared processor
                    // state.
                    TestProcessor.Reset();

                    TestProcessor.ExecutePreStartSequence(_measuringDevice);

                    // The processor is attached to the measurement before collection starts. The
                    // measurement must implement IForceMeasurement, or the cast throws.
                    _logger.Debug("Assign test processor...");
                    ((IForceMeasurement)_measuringDevice.Measurement).MeasurementProcessor = TestProcessor;

                    _logger.Debug($"Set TCM Mode to {TcmMode}");
                    (_measuringDevice as TCMDevice)?.SetMode(TcmMode);

                    _logger.Debug("Start data collection...");
                    ((DataSourceMeasurement)_measuringDevice.Measurement).StartDataCollection(1000.0 / DataRateStage.ReadingsPerSecond);
                }
                else
                {
                    _logger.Debug("Cannot start the test as no measuring device found");
                    // This exception is caught below as well, logged as an error and rethrown.
                    throw new CommunicationException("Cannot start the test as no device is associated with the Test Run");
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Error occured while starting the test");
                // A bare throw rethrows with the original stack trace, so callers see the real
                // failure after it is logged.
                throw;
            }

            return new MtmStatus(true);
        }

        public void Pause()
        {
            try
            {

                // Pausing needs a force measurement. A device with any other measurement type
                // fails the same way as a missing device.
                if (_measuringDevice != null && _measuringDevice.Measurement is IForceMeasurement mes)
                {
                    _logger.Debug("Pause the test...");
                    mes.PauseDataCollection();
                }
                else
                {
                    _logger.Debug("Cannot pause the test as no measuring device found");
                    throw new CommunicationException("Cannot pause the test as no device is associated with the Test Run");
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Error occured while pausing the test");
                throw;
            }
        }

        public void Resume()
        {
            try
            {

                // Same rule as Pause: resuming needs a mapped device whose measurement is a force
                // measurement.
                if (_measuringDevice != null && _measuringDevice.Measurement is IForceMeasurement mes)
                {
                    _logger.Debug("Resume the test...");
                    mes.ResumeDataCollection();
                }
                else
                {
                    _logger.Debug("Cannot resume the test as no measuring device found");
                    throw new CommunicationException("Cannot resume the test as no device is associated with the Test Run");
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Error occured while resuming the test");
                throw;
            }
        }

        public override MtmStatus Stop()
        {
            try
            {
                if (_measuringDevice != null)
                {
                    _logger.Debug("Intiating the test stop. Disabling the stop data collection...");
                    // Collection stops before the post-stop sequence, so no new readings reach the
                    // processor while it finishes.
                    _measuringDevice.Measurement.StopDataCollection();
                    TestProcessor.ExecutePostStopSequence();
                }
                else
                {
                    _logger.Debug("Cannot stop the test as no measuring device found");
                    throw new CommunicationException("Cannot stop the test as no device is associated with the Test Run");
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Error occured while stopping the test");
                throw;
            }

            return new MtmStatus(true);
        }

        /// <summary>
        /// Works in the opposite direction to Configure: each stage reads its settings from the
        /// device, in chain order. It returns true unless an exception is thrown.
        /// </summary>
        public bool DownloadFrom(IDevice device)
        {
            var stage = StartStage;

            // Do-while walk, so StartStage must be set. A device that is not a Df3Device is passed
            // to every stage as null.
            do
            {
                MtmStageToDf3Configuration.DownloadFrom(stage, device as Df3Device);
                stage = stage.Next;
            }
            while (stage != null);

            return true;
        }

        /// <summary>
        /// TCM Mode
        /// </summary>
        public ETCMMode TcmMode { get; set; } = ETCMMode.Tension;

        /// <summary>
        /// Initializes a new instance of the <see cref="DfTestBase"/> class.
        /// </summary>
        protected DfTestBase()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DfTestBase"/> class.
        /// </summary>
        /// <param name="dataSources">The data sources.</param>
        public DfTestBase(DataSourceDescriptor[] dataSources) : this(dataSources, null)
        {
        }

        /// <summary>
        /// The stages are built before the processor is assigned. The processor is null when the
        /// constructor that takes only data sources is used. The protected parameterless
        /// constructor builds no stages.
        /// </summary>
        public DfTestBase(DataSourceDescriptor[] dataSources, DfTestProcessor testProcessor)
        {
            DataSources = dataSources;
            InitializeStages();
            TestProcessor = testProcessor;
        }

        public static MtmParameter DataSourceToMtmParameter(EQuantity quantity, Amount value)
        {
            MtmParameter mtmParameter = null;

            // Force maps to a load parameter. Every other listed quantity maps to the parameter
            // type of the same name.
            switch (quantity)
            {
                case EQuantity.Extension:
                    mtmParameter = new MtmExtensionParameter(value);
                    break;

                case EQuantity.Time:
                    mtmParameter = new MtmTimeParameter(value);
                    break;

                case EQuantity.Speed:
                    mtmParameter = new MtmSpeedParameter(value);
                    break;

                case EQuantity.Force:
                    mtmParameter = new MtmLoadParameter(value);
                    break;

                case EQuantity.Stiffness:
                    mtmParameter = new MtmStiffnessParameter(value);
                    break;

                case EQuantity.LoadRate:
                    mtmParameter = new MtmLoadRateParameter(value);
                    break;

                case EQuantity.Torque:
                    mtmParameter = new MtmTorqueParameter(value);
                    break;

                default:
                    // Any quantity not listed above, for example one with no parameter type here,
                    // throws InvalidParameterException.
                    throw new InvalidParameterException();
            }

            return mtmParameter;
        }

        public static MtmParameter DataSourceToMtmParameter(EQuantity quantity, float value)
        {
            // Wraps the raw number in the quantity's base unit, then maps it the same way as an
            // Amount.
            var amount = new Amount(value, BaseUnits.GetBaseUnit(quantity));
            return DataSourceToMtmParameter(quantity, amount);
        }

        public static MtmParameter DataSourceToMtmParameter(DataSourceDescriptor datasource, Amount value)
        {
            // Maps by the descriptor's quantity type. InitializeStages calls this with the load
            // source, so it receives force or torque.
            return DataSourceToMtmParameter(datasource.QuantityType, value);
        }
    }
}
