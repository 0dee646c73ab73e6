/*
 * Event data for a stopped test: the event that stopped it, or null when the gauge disconnected,
 * plus an optional reading.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using System;

namespace RALMEFEN.Jallatix.Devices
{
    public class TestEventArgs<T> : EventArgs
    {
        public bool HasGaugeDisconnected => !Event.HasValue;
        public ETestEvent? Event { get; private set; }
        public T Value { get; private set; }
        /// <summary>
        /// Value becomes the default of T, which is null for reference types.
        /// </summary>
        public TestEventArgs(ETestEvent? e) : this(e, default(T))
        {

        }

        public TestEventArgs(ETestEvent? e, T value)
        {
            Event = e;
            Value = value;
        }
    }
}
