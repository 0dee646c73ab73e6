/*
 * Supplies simulated readings of type T one at a time, configured from a data object and a
 * string-to-Unit map.
 */
using System.Collections.Generic;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    public interface IDataSimulation<T>
    {
        bool Repeat { get; set; }

        bool IsCompleted { get; }
        T GetNextReading();
        void Prepare();
        void SetParameters( object data, IReadOnlyDictionary<string, Unit> dataSourceUnitPair );
    }
}
