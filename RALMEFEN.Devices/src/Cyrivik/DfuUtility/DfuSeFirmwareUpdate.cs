/*
 * Flashes a DfuSe image over USB. UpdateFirmware checks the file and clears any error state, then
 * erases the device. For each element it sets the address pointer and downloads the data in
 * 2048-byte blocks. At the end it points back at the first element and sends an empty download.
 * Every request is built by Request, and Download polls GetStatus until the device is idle again.
 * Errors never escape UpdateFirmware: they come back in DfuSeUpdateResult and reach listeners
 * through OnFirmwareUpdateProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Device.Net;
using NLog;

namespace Cyrivik.DfuUtility;

/// <summary>
/// Writes a DfuSe file to the device in DFU mode found by VID/PID (ST AN3156 protocol). Each DFU
/// class request goes to the device as [bRequest, wValue (2 bytes LE), wLength (2 bytes LE), data];
/// requests with a data stage in (GETSTATUS) are answered by the device's reply.
/// </summary>
public class DfuSeFirmwareUpdate
{
    /// <summary>
    /// DFU request codes, the states that GETSTATUS reports in byte 4, and the number of data bytes
    /// carried by one download block.
    /// </summary>
    private const byte DfuDnload = 1, DfuGetStatus = 3, DfuClrStatus = 4;
    private const byte StateIdle = 2, StateDnloadIdle = 5, StateError = 10;
    private const int TransferSize = 2048;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly DeviceIdentifiers.VID _vid;
    private readonly DeviceIdentifiers.PID _pid;

    public event EventHandler<FirmwareUpdateProgressEventArgs> OnFirmwareUpdateProgress;

    public DfuSeFirmwareUpdate(DeviceIdentifiers.VID vid, DeviceIdentifiers.PID pid)
    {
        _vid = vid;
        _pid = pid;
    }

    /// <summary>Waits up to 30 s for the device to appear in DFU mode.</summary>
    public async Task<bool> WaitForDfuSeDeviceToBeAvailable()
    {
        // 60 tries 500 ms apart, so about 30 s plus the time each search takes.
        for (var i = 0; i < 60; i++)
        {
            if (await FindDevice() != null)
                return true;
            await Task.Delay(500);
        }

        return false;
    }

    public async Task<DfuSeUpdateResult> UpdateFirmware(FileInfo firmwareFile)
    {
        IDevice device = null;
        try
        {
            var dfu = DfuSeFile.Read(firmwareFile);
            // A 0xFFFF vendor or product id in the file matches any device; a file for 1234:5678
            // is refused when the device's ids differ.
            if ((dfu.VendorId != 0xFFFF && dfu.VendorId != (ushort)_vid) || (dfu.ProductId != 0xFFFF && dfu.ProductId != (ushort)_pid))
                throw new InvalidDataException($"The file is for device {dfu.VendorId:X4}:{dfu.ProductId:X4}");

            device = await FindDevice() ?? throw new IOException("No device in DFU mode");
            await device.InitializeAsync();
            // In the DFU error state no download is accepted, so a device left there is cleared
            // with CLRSTATUS first.
            if ((await GetStatus(device))[4] == StateError)
                await device.WriteAsync(Request(DfuClrStatus, 0));

            Report(0, "Erasing");
            // Block 0 carries DfuSe commands, not data; the erase command sent without an address
            // erases the whole memory.
            await Download(device, 0, new byte[] { 0x41 });

            // total counts only data bytes; progress is capped at 99 percent until the final step,
            // so 2048 of 4096 bytes reports 49.5.
            var total = dfu.Elements.Sum(e => e.Data.Length);
            var written = 0;
            foreach (var (address, data) in dfu.Elements)
            {
                // Setting the pointer restarts block numbering: data blocks start at number 2, and
                // block n lands at address + (n - 2) × 2048.
                await SetAddress(device, address);
                // A 5000-byte element goes out as blocks 2, 3 and 4 of 2048, 2048 and 904 bytes;
                // an empty element sends nothing.
                for (var block = 0; block * TransferSize < data.Length; block++)
                {
                    var chunk = data.Skip(block * TransferSize).Take(TransferSize).ToArray();
                    await Download(device, (ushort)(block + 2), chunk);
                    written += chunk.Length;
                    Report(99f * written / total, $"Written {written} of {total} bytes");
                }
            }

            // A file with no elements fails here in First and ends in the catch. Otherwise the
            // pointer goes back to the first element, and a zero-length download followed by one
            // status read makes a DfuSe device leave DFU mode and start there. The status is read
            // once rather than polled.
            await SetAddress(device, dfu.Elements.First().Address);
            await device.WriteAsync(Request(DfuDnload, 0));
            await GetStatus(device);
            Report(100, "Firmware update completed");
            return new DfuSeUpdateResult { Success = true };
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "DFU firmware update failed");
            // A failure is reported at 0 percent with IsFailed set, so listeners see IsComplete as
            // true.
            OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(0, ex.Message, true));
            return new DfuSeUpdateResult { Success = false, ErrorMessage = ex.Message };
        }
        finally
        {
            // The device is closed after both success and failure; it is still null when the
            // failure came before the device was found.
            device?.Close();
        }
    }

    private async Task<IDevice> FindDevice()
    {
        var filter = new FilterDeviceDefinition { DeviceType = DeviceType.Usb, VendorId = (uint)_vid, ProductId = (uint)_pid };
        return (await DeviceManager.Current.GetDevicesAsync(new List<FilterDeviceDefinition> { filter })).FirstOrDefault();
    }

    /// <summary>
    /// Block 0 command 0x21 followed by the four address bytes in BitConverter's byte order, five
    /// bytes in all.
    /// </summary>
    private Task SetAddress(IDevice device, uint address) => Download(device, 0, new byte[] { 0x21 }.Concat(BitConverter.GetBytes(address)).ToArray());

    /// <summary>Sends one block and polls the status until the device is idle again.</summary>
    private static async Task Download(IDevice device, ushort block, byte[] data)
    {
        await device.WriteAsync(Request(DfuDnload, block, data));
        byte state;
        do
        {
            var status = await GetStatus(device);
            state = status[4];
            // A nonzero bStatus in byte 0, or the error state, ends the download with an
            // IOException.
            if (status[0] != 0 || state == StateError)
                throw new IOException($"The device reported DFU status {status[0]} in state {state}");
            // Bytes 1 to 3 hold the poll timeout in ms, low byte first: 0x64, 0, 0 waits 100 ms.
            await Task.Delay(status[1] | status[2] << 8 | status[3] << 16);
        } while (state != StateDnloadIdle && state != StateIdle);
    }

    private static async Task<byte[]> GetStatus(IDevice device)
    {
        // GETSTATUS asks for a 6-byte reply: status, a 3-byte poll timeout, the state and a string
        // index.
        var status = (await device.WriteAndReadAsync(new byte[] { DfuGetStatus, 0, 0, 6, 0 })).Data;
        if (status == null || status.Length < 6)
            throw new IOException("No DFU status from the device");
        return status;
    }

    private static byte[] Request(byte request, ushort value, byte[] data = null)
    {
        data ??= Array.Empty<byte>();
        // A DNLOAD of block 3 with 2048 bytes starts 1, 3, 0, 0, 8; the length keeps only 16 bits.
        return new[] { request, (byte)value, (byte)(value >> 8), (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();
    }

    /// <summary>
    /// Progress reports are never marked failed; only the catch in UpdateFirmware sends those.
    /// </summary>
    private void Report(float percentage, string message) =>
        OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(percentage, message, false));
}
