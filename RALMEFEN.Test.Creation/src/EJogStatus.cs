namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Enumeration for MTM jog status
    /// </summary>
    public enum EJogStatus
    {
        /// <summary>
        /// We are not jogging or returning to an offset.
        /// </summary>
        NotJogging = 0,

        /// <summary>
        /// The frame is returning to an offset.
        /// </summary>
        Returning = 1,

        /// <summary>
        /// The frame is jogging.
        /// </summary>
        Jogging = 2,
    }
}
