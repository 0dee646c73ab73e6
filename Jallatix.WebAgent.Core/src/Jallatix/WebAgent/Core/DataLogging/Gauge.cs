/*
 * Entity mapped to the Gauge table. It holds one gauge's id, owning organization, serial number,
 * firmware and model, plus calibration and last-seen dates, which are nullable so a record can
 * have none set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;

namespace Jallatix.WebAgent.Core.DataLogging
{
    [Table("Gauge")]
    public class Gauge
    {
        public int GaugeId { get; set; }
        public int OrganizationId { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public int ModelId { get; set; }
        public DateTime? CalDate { get; set; }
        public DateTime? CalDue { get; set; }
        public DateTime? LastSeen { get; set; }
        public Gauge() { }
    }
}
