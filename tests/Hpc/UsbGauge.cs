using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Device.Net;

namespace Jallatix.Tests.Hpc;

/// <summary>
/// Plays a gauge's USB interface (VID 1FA2), plugged in while it lives: every report written is kept
/// and answered with the same reply.
/// </summary>
internal sealed class UsbGauge : IDevice
{
    private readonly byte[] _reply;
    private readonly uint _productId;
    private readonly Queue<byte[]> _replies = new Queue<byte[]>();

    public UsbGauge(uint productId, byte[] reply)
    {
        _productId = productId;
        _reply = reply;
        // Registered while the object lives so that DeviceManager lists it; Dispose unregisters
        // it.
        DeviceManager.Current.RegisterDevice(this);
    }

    public List<byte[]> Written { get; } = new List<byte[]>();

    public string DeviceId { get; } = "USB-" + Guid.NewGuid();

    public bool IsInitialized { get; private set; }

    public ConnectedDeviceDefinition ConnectedDeviceDefinition => new ConnectedDeviceDefinition(DeviceId) { VendorId = 0x1FA2, ProductId = _productId };

    public Task InitializeAsync()
    {
        IsInitialized = true;
        return Task.CompletedTask;
    }

    public Task WriteAsync(byte[] data)
    {
        Written.Add(data);
        // Every write queues one reply and ReadAsync dequeues one, so a read with no earlier write
        // throws on the empty queue.
        _replies.Enqueue(_reply);
        return Task.CompletedTask;
    }

    public Task<ReadResult> ReadAsync() => Task.FromResult(new ReadResult(_replies.Dequeue()));

    public Task<ReadResult> WriteAndReadAsync(byte[] writeBuffer)
    {
        // Answers directly; nothing is queued for a later ReadAsync.
        Written.Add(writeBuffer);
        return Task.FromResult(new ReadResult(_reply));
    }

    public void Close() => IsInitialized = false;

    public void Dispose() => DeviceManager.Current.UnregisterDevice(this);
}
