/*
 * Holds a user-defined unit's name, offset, resolution and slope. Having no attributes, its
 * properties are filled only by Mapper's unfiltered DictionaryToObject.
 */
namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    public class UserDefinedUnit
    {
        #region Properties
        
        public string Name
        {
            get;
            set;
        }

        public double Offset
        {
            get;
            set;
        }
        
        public int Resolution
        {
            get;
            set;
        }
        
        public double Slope
        {
            get;
            set;
        }

        #endregion // Properties
    }
}
