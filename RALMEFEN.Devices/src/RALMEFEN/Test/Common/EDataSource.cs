namespace RALMEFEN.Test.Common
{
    /// <summary>
    /// Where a data source sits. The value is the offset of its reading ids: a reading is keyed by
    /// (int)source + (int)quantity, e.g. the primary force "8", AxM sensors 24 + quantity.
    /// </summary>
    public enum EDataSource
    {
        Primary = 0,
        PRIMARY = Primary,
        None,
        Pid,
        Internal,
        Custom,
        DAQ,
        AxM = 24,
        AuxLoad,
    }
}
