/*
 * Event arguments carrying one float measurement, settable by whoever raises or handles the event.
 */
using RALMEFEN.Jallatix.Devices.Attribute;
using RALMEFEN.Jallatix.Devices.Common;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Helpers;
using System;

namespace RALMEFEN.Jallatix.Devices
{
    public class DataReceivedEventArgs : EventArgs
    {
        public float Measurement { get; set; }
    }
}
