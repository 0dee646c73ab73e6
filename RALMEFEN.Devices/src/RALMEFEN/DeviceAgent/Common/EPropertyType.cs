namespace RALMEFEN.DeviceAgent.Common
{
    /// <summary>
    /// Type of the answer to a pre-test question.
    /// </summary>
    public enum EPropertyType
    {
    }
}
