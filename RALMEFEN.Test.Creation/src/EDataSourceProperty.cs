namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Available data source properties to be queried for a particular ADC or calculated channel
    /// </summary>
    public enum EDataSourceProperty
    {
        /// <summary>
        /// Units of the data source
        /// </summary>
        Units = 0,
        /// <summary>
        /// Data source rating
        /// </summary>
        Rating = 1,
        /// <summary>
        /// Data source serial number
        /// </summary>
        SerialNumber = 2,
        /// <summary>
        /// Data source description (from the MA data source file)
        /// </summary>
        Description = 3,
        /// <summary>
        /// Bit scale of the data source
        /// </summary>
        Bitscale = 4,
        /// <summary>
        /// Calibration points of the data source
        /// </summary>
        CalibrationPoints = 5,
        /// <summary>
        /// Overload value of the data source
        /// </summary>
        Overloads = 6,
        /// <summary>
        /// Overload history of the data source
        /// </summary>
        OverloadHistory = 7,
        /// <summary>
        /// Last Calibration Date
        /// </summary>
        LastCalibrationDate = 8,
        /// <summary>
        /// Describes whether device is calibrating
        /// </summary>
        IsDeviceCalibrating = 9,
        /// <summary>
        /// Datasource user data
        /// </summary>
        UserData = 10,
        /// <summary>
        /// Datasource filter constant value
        /// </summary>
        FilterConstant = 16,
        /// <summary>
        /// Datasource filter threshold value
        /// </summary>
        FilterThreshold = 17,
        /// <summary>
        /// First calibration point value 
        /// </summary>
        CalibrationPoint1 = 32,
        /// <summary>
        /// Second calibration point value 
        /// </summary>
        CalibrationPoint2 = 33,
        /// <summary>
        /// Third calibration point value 
        /// </summary>
        CalibrationPoint3 = 34,
        /// <summary>
        /// Fourth calibration point value 
        /// </summary>
        CalibrationPoint4 = 35,
        /// <summary>
        /// Fifth calibration point value 
        /// </summary>
        CalibrationPoint5 = 36,
        /// <summary>
        /// Sixth calibration point value 
        /// </summary>
        CalibrationPoint6 = 37,
        /// <summary>
        /// Seventh calibration point value 
        /// </summary>
        CalibrationPoint7 = 38,
        /// <summary>
        /// Unknown property name
        /// </summary>
        Unknown = 39,
        /// <summary>
        /// No property value for a given source
        /// </summary>
        None = -1
    }
}
