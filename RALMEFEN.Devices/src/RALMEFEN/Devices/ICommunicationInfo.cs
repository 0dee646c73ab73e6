/*
 * Exposes the ICommunication channel that an object talks through.
 */
using RALMEFEN.Communication;

namespace RALMEFEN.Devices;

public interface ICommunicationInfo
{
    ICommunication Communication { get; }
}
