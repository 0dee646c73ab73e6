using System.Collections.Generic;
using RALMEFEN.Communication;

namespace RALMEFEN.Devices.XP2i;

/// <summary>
/// An XP2i gauge: authorising its data logger, its evaluation mode and loading its EEPROM. Nothing
/// here scans for one; a driver for the gauge derives from this class.
/// </summary>
public abstract class XP2i : DeviceBase
{
    protected XP2i(ICommunication communication) : base(communication)
    {
    }

    public abstract bool AuthorizeDataLogger();

    public abstract bool DeAuthorizeDataLogger();

    public abstract bool SetDataLoggerEvaluationMode(short evaluationMode);

    public abstract bool EELoad(List<EEMemoryData> targets);
}
