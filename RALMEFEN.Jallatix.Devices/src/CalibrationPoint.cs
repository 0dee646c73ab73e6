/*
 * Mutable pairing of a point id with true and measured float values.
 */
namespace RALMEFEN.Jallatix.Devices
{
    public class CalibrationPoint
    {
        public int PointId { get; set; }

        public float TrueMeasurement { get; set; }

        public float MeasuredValue { get; set; }
    }
}
