using System;

namespace RALMEFEN.Devices.Factory;

/// <summary>
/// Progress of a long device operation; a failed step ends it.
/// </summary>
public class ProgressEventArgs : EventArgs
{
    public float Current { get; }

    public float Total { get; }

    public string Status { get; }

    public bool IsSuccess { get; }

    public bool IsCompleted => !IsSuccess || Current >= Total;

    public ProgressEventArgs(float current, string status, bool isSuccess, float total = 100f)
    {
        Current = current;
        Status = status;
        IsSuccess = isSuccess;
        Total = total;
    }
}
