/*
 * Outcome of UpdateFirmware; ErrorMessage is set only on failure.
 */
namespace Cyrivik.DfuUtility;

public class DfuSeUpdateResult
{
    public bool Success { get; set; }

    public string ErrorMessage { get; set; }
}
