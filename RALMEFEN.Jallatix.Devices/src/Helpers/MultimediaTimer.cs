using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RALMEFEN.Jallatix.Devices.Helpers;

/// <summary>
/// A multimedia timer that can be used to generate high-resolution timer events.
/// </summary>
public class MultimediaTimer : IDisposable
{
    #region Private Fields

    // to keep the callback delegate alive
    private GCHandle _gcHandle;

    /// <summary>
    /// The identifier of the timer event.
    /// </summary>
    private uint id;

    /// <summary>
    /// The native timer callback function.
    /// </summary>
    private NativeMethods.TimerCallback timerCallback;

    /// <summary>
    /// A flag indicating whether the object has been disposed.
    /// </summary>
    private bool _disposed;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="MultimediaTimer"/> class with the specified interval.
    /// The default interval is 100 milliseconds.
    /// </summary>
    public MultimediaTimer() : this(100)
    {
        // nothing to do
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MultimediaTimer"/> class with the specified interval.
    /// </summary>
    /// <param name="interval">The interval between timer ticks, in milliseconds.</param>
    public MultimediaTimer(uint interval)
    {
        Interval = interval;
        AutoReset = true;
        Enabled = false;
        // The delegate is kept in a field and pinned with a GCHandle so that the native timer
        // never calls into a collected delegate.
        timerCallback = CallbackFunction;
        _gcHandle = GCHandle.Alloc(timerCallback);
    }

    #endregion Public Constructors

    #region Public Eventss

    /// <summary>
    /// Occurs when the interval has elapsed.
    /// </summary>
    public event EventHandler<long> Elapsed;

    #endregion Public Eventss

    #region Public Enums

    /// <summary>
    /// Specifies flags for multimedia timer events.
    /// </summary>
    [Flags]
    public enum fuEvent : uint
    {
        /// <summary>
        /// The timer event occurs once after the timer is started, at the time specified by the uDelay parameter.
        /// </summary>
        TIME_ONESHOT = 0,

        /// <summary>
        /// The timer event occurs at the time specified by the uDelay parameter.
        /// </summary>
        TIME_PERIODIC = 1,

        /// <summary>
        /// The timer event calls the callback function at the interval specified by the uResolution parameter.
        /// </summary>
        TIME_CALLBACK_FUNCTION = 0,
    }

    #endregion Public Enums

    #region Public Properties

    /// <summary>
    /// Gets or sets a value indicating whether the timer should restart automatically after each tick.
    /// </summary>
    /// <value>
    /// <c>true</c> if the timer should restart automatically after each tick; otherwise, <c>false</c>.
    /// </value>
    public bool AutoReset { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the timer is enabled.
    /// </summary>
    /// <value><c>true</c> if the timer is enabled; otherwise, <c>false</c>.</value>
    public bool Enabled { get; private set; }

    /// <summary>
    /// Gets or sets the interval between timer ticks, in milliseconds.
    /// </summary>
    /// <value>The interval between timer ticks, in milliseconds.</value>
    public uint Interval { get; private set; }

    #endregion Public Properties

    #region Timing Fields

    /// <summary>
    /// The stopwatch used for measuring elapsed time.
    /// </summary>
    public Stopwatch _stopwatch = new();

    /// <summary>
    /// The lock object used for synchronization.
    /// </summary>
    private object syncLock = new();

    #endregion Timing Fields

    #region Public Methods

    /// <summary>
    /// Closes this instance.
    /// </summary>
    public void Close()
    {
        Dispose();
    }

    /// <summary>
    /// Starts the multimedia timer.
    /// </summary>
    /// <param name="timerRestart">If set to <c>true</c>, the multimedia timer will restart.</param>
    internal void Start(bool timerRestart)
    {
        lock (syncLock)
        {
            // if already stared then stop first
            Stop();

            Enabled = false;
            // AutoReset picks periodic or one-shot mode; TIME_CALLBACK_FUNCTION is 0, so it adds
            // nothing to the flags.
            var ev = (int)fuEvent.TIME_CALLBACK_FUNCTION | (AutoReset ? (int)fuEvent.TIME_PERIODIC : (int)fuEvent.TIME_ONESHOT);
            // A resolution of 0 asks the native timer for the finest resolution it can give.
            id = NativeMethods.timeSetEvent(Interval, 0, timerCallback, UIntPtr.Zero, (uint)ev);
            // A zero id means the native call failed and no timer exists, so Enabled stays false.
            if (id == 0)
            {
                throw new System.Exception("timeSetEvent error");
            }

            if (timerRestart)
            {
                _stopwatch.Restart();
            }

            Enabled = true;
        }
    }

    /// <summary>
    /// Starts the internal timer.
    /// </summary>
    internal void StartTimer()
    {
        _stopwatch.Start();
    }

    /// <summary>
    /// Stops the internal timer.
    /// </summary>
    internal void StopTimer()
    {
        _stopwatch.Stop();
    }

    /// <summary>
    /// Resets the internal timer.
    /// </summary>
    internal void ResetTimer()
    {
        _stopwatch.Reset();
    }

    /// <summary>
    /// Starts this instance.
    /// </summary>
    public void Start()
    {
        Start(true);
    }

    /// <summary>
    /// Starts the timer with the specified interval.
    /// </summary>
    /// <param name="interval">The interval between timer ticks, in milliseconds.</param>
    public void Start(uint interval)
    {
        Interval = interval;
        Start(true);
    }

    /// <summary>
    /// Stops this instance.
    /// </summary>
    public void Stop()
    {
        lock (syncLock)
        {
            if (id != 0)
            {
                // The stopwatch stops with the timer, so the elapsed time reported later does not
                // grow while the timer is stopped.
                _stopwatch.Stop();
                NativeMethods.timeKillEvent(id);
                id = 0;
                Enabled = false;
            }
        }
    }

    /// <summary>
    /// This method is called when the timer elapses. It raises the Elapsed event.
    /// </summary>
    protected virtual void OnTimer()
    {
        // Subscribers receive milliseconds since the last restart, not a tick count; this runs on
        // the native timer thread.
        Elapsed?.Invoke(this, _stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// This method is called by the native multimedia timer when the timer interval has elapsed.
    /// It calls the OnTimer method to raise the Elapsed event.
    /// </summary>
    /// <param name="uTimerID">The ID of the timer.</param>
    /// <param name="uMsg">The timer message ID.</param>
    /// <param name="dwUser">An application-defined instance value.</param>
    /// <param name="dw1">An application-defined parameter.</param>
    /// <param name="dw2">Another application-defined parameter.</param>
    private void CallbackFunction(uint uTimerID, uint uMsg, UIntPtr dwUser, UIntPtr dw1, UIntPtr dw2)
    {
        OnTimer();
    }

    /// <summary>
    /// Releases all resources used by this instance of the MultimediaTimer class.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        // The handle is freed only after Stop has killed the native event; freeing it earlier
        // could let a pending callback hit a collected delegate.
        if (_gcHandle.IsAllocated)
        {
            _gcHandle.Free();
        }
    }

    #endregion Public Methods

    #region Private Methods

    private void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                Stop();
            }
        }

        // The finalizer path skips Stop, so an undisposed timer leaves its native event running.
        _disposed = true;
    }

    #endregion Private Methods

    #region Destructors

    /// <summary>
    /// Finalizes an instance of the <see cref="MultimediaTimer"/> class.
    /// </summary>
    ~MultimediaTimer() => Dispose(false);

    #endregion Destructors
}
