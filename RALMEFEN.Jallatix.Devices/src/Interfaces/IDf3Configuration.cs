/*
 * DF3 configuration adding an integer address, a settable language, and overload history read by
 * record number alongside the NumberOfOverloads count.
 */
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Interfaces
{
    /// <summary>
    /// Administrative configuration for DF3
    /// </summary>
    public interface IDf3Configuration : IDataSourceConfiguration, IForceGaugeConfiguration, IAddressable<int>
    {
        string Language { get; set; }

        int NumberOfOverloads { get; }

        string GetOverloadHistory(int recordNumber);
    }
}
