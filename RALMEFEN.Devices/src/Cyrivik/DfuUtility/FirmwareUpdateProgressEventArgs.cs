/*
 * Progress event data for a firmware update. IsComplete is true after a failure or at 100 percent,
 * so 99.5 is not complete.
 */
using System;

namespace Cyrivik.DfuUtility;

public class FirmwareUpdateProgressEventArgs : EventArgs
{
    public float Percentage { get; }

    public string Message { get; }

    public bool IsFailed { get; }

    public bool IsComplete => IsFailed || Percentage >= 100f;

    public FirmwareUpdateProgressEventArgs(float percentage, string message, bool isFailed)
    {
        Percentage = percentage;
        Message = message;
        IsFailed = isFailed;
    }
}
