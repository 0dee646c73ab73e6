namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// This enumerates the options for the behavior of the Jog buttons on the UI
    /// </summary>
    public enum EMtmJog
    {
        /// <summary>
        /// Stops the Jog process
        /// </summary>
        StopMachine = 0,
        /// <summary>
        /// Performs a slow jog
        /// </summary>
        SlowJogUp = 1,
        /// <summary>
        /// Performs a slow jog
        /// </summary>
        SlowJogDown = 2,
        /// <summary>
        /// Performs a fast jog
        /// </summary>
        FastJogUp = 3,
        /// <summary>
        /// Performs a fast jog
        /// </summary>
        FastJogDown = 4,
        /// <summary>
        /// Sepcifies jog velocity
        /// </summary>
        CustomJog = 5
    }
}
