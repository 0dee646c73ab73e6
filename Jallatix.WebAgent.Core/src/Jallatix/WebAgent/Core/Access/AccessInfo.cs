/*
 * Record of one device assignment in the assets collection, looked up by SerialNo.
 */
namespace Jallatix.WebAgent.Core.Access
{
    internal class AccessInfo
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string SerialNo { get; set; }
        public string Port { get; set; }
        public string Application { get; set; }
        public long AssignedOn { get; set; }

    }
}
