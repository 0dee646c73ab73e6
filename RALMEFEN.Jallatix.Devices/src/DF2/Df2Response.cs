using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices.DF2
{
    /// <summary>
    /// Encapsulates the result from executing a force gauge command
    /// </summary>
    public class Df2Response : IResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Df2Response"/> class.
        /// </summary>
        /// <param name="command">Command</param>
        /// <param name="data">Data</param>
        public Df2Response(ICommand command, string data)
        {
            // Keeps the command together with its raw reply text.
            Command = command;
            Data = data;
        }

        /// <inheritdoc />
        public object Data { get; private set; }

        /// <inheritdoc />
        public ICommand Command { get; private set; }
    }
}
