/*
 * A command for a DF2 gauge. Data holds the text that WriteToDevice writes to the link, and Access
 * tags the command as Get or Set. The char constructor stores a one-character string.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Devices;

namespace RALMEFEN.Jallatix.Devices.DF2
{
    public class Df2Command : ICommand
    {
        public object Data { get; set; }
        object ICommand.Command { get; set; }
        public EAccess Access { get; internal set; }

        public Df2Command(string command, EAccess access)
        {
            Data = command.ToString();
            Access = access;
        }

        public Df2Command(char command, EAccess access) : this(command.ToString(), access)
        {

        }
    }
}
