using NLog;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace RALMEFEN.Jallatix.Devices.Helpers;

/// <summary>
/// a base class for creating readers of jallatix gauge measurements
/// </summary>
/// <typeparam name="T"></typeparam>
public abstract class GaugeReaderBase<T>
{
    #region Protected Fields

    /// <summary>
    /// Gets or sets the logger used for logging in the derived class.
    /// </summary>
    protected static Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Represents the number of times to attempt to retrieve data before giving up.
    /// </summary>
    protected readonly int DataRetryAttempt = 5;

    /// <summary>
    /// Represents the primary module used by the GaugeReaderBase class.
    /// </summary>
    protected readonly IExtendedMeasuringDevice _primaryModule;

    /// <summary>
    /// A queue for storing byte arrays that are read from the buffer.
    /// </summary>
    protected readonly ConcurrentQueue<byte[]> _readBufferQueue;

    /// <summary>
    /// Represents a concurrent queue of byte arrays that stores the frame buffer data.
    /// </summary>
    protected readonly ConcurrentQueue<byte[]> _frameBufferQueue;

    /// <summary>
    /// Represents a list of tasks used for processing data.
    /// </summary>
    protected readonly List<Task> _processingTasks;

    /// <summary>
    /// A queue for storing readings of type T.
    /// </summary>
    protected BlockingCollection<T> _readingsQueue;

    /// <summary>
    /// A flag indicating whether to start collection of data.
    /// </summary>
    protected volatile bool _startCollection;

    #endregion Protected Fields

    #region Protected Constructors

    /// <summary>
    /// Initializes a new instance of the GaugeReaderBase class with the specified primary module.
    /// </summary>
    /// <param name="primaryModule">The extended measuring device primary module.</param>
    protected GaugeReaderBase(ExtendedMeasuringDeviceBase primaryModule)
    {
        _primaryModule = primaryModule;

        // Only modules that expose ICommunicationInfo provide a link; for any other module
        // Communication stays null.
        if (primaryModule is ICommunicationInfo primaryModuleCommunicationInfo)
        {
            Communication = primaryModuleCommunicationInfo.Communication;
        }

        // The two byte queues are created once here and only cleared by Start and Stop, so the
        // same instances are shared across every run.
        _readBufferQueue = new ConcurrentQueue<byte[]>();
        _frameBufferQueue = new ConcurrentQueue<byte[]>();
        _processingTasks = new List<Task>();
    }

    #endregion Protected Constructors

    #region Protected Properties

    /// <summary>
    /// Represents a mapping of DataSourcei to the measuring device.
    /// </summary>
    protected internal Dictionary<int, IExtendedMeasuringDevice> DataSourceMeasuringDeviceMap { get; private set; }

    /// <summary>
    /// Gets the interval in milliseconds.
    /// </summary>
    protected internal int Interval { get; private set; }

    #endregion Protected Properties

    #region Public Properties

    /// <summary>
    /// Gets the ICommunication property of the GaugeReaderBase class.
    /// </summary>
    public ICommunication Communication { get; private set; }

    #endregion Public Properties

    #region Public Methods

    /// <summary>
    /// Resets the data sources by clearing the current map of data source to measuring device
    /// and creating a new map based on the current measurement enabled data sources.
    /// </summary>
    public void ResetDataSources()
    {
        if (_primaryModule != null)
        {
            // The old map is cleared before it is replaced, so a reader holding the previous
            // dictionary sees it empty rather than stale.
            DataSourceMeasuringDeviceMap?.Clear();

            if (_primaryModule.Measurement != null)
            {
                ((MeasurementBase)_primaryModule.Measurement).GetMeasurementEnabledDataSources(); // Just to make it readonly clean DataSources collection
                // Ids are converted to int for the keys, so two data sources whose ids convert to
                // the same number make ToDictionary throw.
                DataSourceMeasuringDeviceMap = ((MeasurementBase)_primaryModule.Measurement).GetMeasurementEnabledDataSources().ToDictionary(p => Convert.ToInt32(p.Id));
            }
        }
    }

    /// <summary>
    /// Starts the collection of data and returns a BlockingCollection of readings.
    /// </summary>
    /// <param name="interval">The interval in milliseconds between generating new reading when reading high speed readings</param>
    /// <returns>A BlockingCollection of readings.</returns>
    public virtual BlockingCollection<T> Start(int interval)
    {
        // A fresh collection is made on every Start, so consumers must take the returned instance
        // each time rather than keep an older one.
        _readingsQueue = new BlockingCollection<T>();
        Interval = interval;
        // The flag is set before the worker tasks start, so their loops see collection enabled
        // from their first check.
        _startCollection = true;

        // Leftover bytes and frames from an earlier run are dropped so that new frames are not
        // built from stale data.
        _readBufferQueue.Clear();
        _frameBufferQueue.Clear();
        _processingTasks.Add(Task.Factory.StartNew(OnReadingCollection)); // fetching readings
        _processingTasks.Add(Task.Factory.StartNew(ConstructFrames)); // parsing bufferOfBytes to frames
        _processingTasks.Add(Task.Factory.StartNew(ProcessFrames)); // parsing frames into readings

        return _readingsQueue;
    }

    /// <summary>
    /// Stops the reading process by setting the flag to stop collection of data, resetting the interval,
    /// waiting for all threads to exit, clearing the processing tasks, and resetting the read buffer queue and frame buffer queue.
    /// </summary>
    public virtual void Stop()
    {
        // Clearing the flag is the only stop signal the workers get; Wait below blocks until each
        // derived loop notices it and returns.
        _startCollection = false;
        Interval = 0;

        Logger.Debug("Wait for all threads to get exit");
        try
        {
            Task.WaitAll(_processingTasks.ToArray());
            Logger.Debug("All threads exited...");
        }
        finally
        {
            // The task list is cleared only after every task has finished, so a later Start never
            // waits on tasks from this run.
            _processingTasks.Clear();
            _readBufferQueue.Clear();
            _frameBufferQueue.Clear();
        }

        Logger.Debug("StopReading completed successfully");
    }

    #endregion Public Methods

    #region Protected Methods

    /// <summary>
    /// Processes the received byte stream frames according to the device's protocol.
    /// </summary>
    protected abstract void ProcessFrames();

    /// <summary>
    /// Constructs frames from data stream buffer received.
    /// </summary>
    protected abstract void ConstructFrames();

    /// <summary>
    /// Reads the data and assigns frame ids.
    /// </summary>
    protected abstract void OnReadingCollection();

    #endregion Protected Methods

    #region Internal Methods

    /// <summary>
    /// The guard lets this be called more than once, since calling CompleteAdding again on a
    /// collection that is already completed would throw.
    /// </summary>
    internal virtual void CompleteAdding()
    {
        if (!_readingsQueue.IsAddingCompleted)
        {
            _readingsQueue.CompleteAdding();
        }
    }

    #endregion Internal Methods
}
