/*
 * Stage of a factory test: ready, in progress or completed.
 */
namespace RALMEFEN.Devices.Factory;

public enum ETestState
{
    Ready,
    InProgress,
    Completed
}
