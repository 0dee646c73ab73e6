namespace RALMEFEN.Jallatix.Devices.Helpers
{
    /// <summary>
    /// Serial settings of a TCM port, written as "baud-databits-parity-stopbits", e.g. "9600-8-N-1".
    /// </summary>
    public class ComPortSetting
    {
        public int Baudrate { get; set; }

        public int DataBits { get; set; }

        public string Parity { get; set; }

        public string StopBits { get; set; }

        public override string ToString() => $"{Baudrate}-{DataBits}-{Parity}-{StopBits}";
    }
}
