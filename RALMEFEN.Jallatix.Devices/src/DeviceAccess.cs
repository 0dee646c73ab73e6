/*
 * Controls access levels on a device through the ADMINACCESS and ADMINPASSWORD commands. A user
 * name is parsed case-insensitively into EDf3User, and its value is sent as the address byte;
 * passwords are sent as UTF-8 bytes. Every failure, including an invalid user, leaves these
 * methods as an UnauthorizedAccessException wrapping the cause.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Interfaces;
using System;
using System.Text;
using System.Threading;

namespace RALMEFEN.Jallatix.Devices
{
    internal class DeviceAccess : IDeviceAccess
    {
        public ICommandBuilder CommandBuilder { get; }

        public DeviceAccess(ICommandBuilder commandBuilder)
        {
            CommandBuilder = commandBuilder;
        }

        /// <summary>
        /// When enabling, an unparsable user name sends nothing and returns quietly. When
        /// disabling, user and password are ignored and ADMINACCESS is cleared.
        /// </summary>
        public void EnableSecurity(bool enable, string user, string password)
        {
            try
            {
                if (enable)
                {
                    EDf3User df3User;
                    if (Enum.TryParse(user, true, out df3User))
                    {
                        // A null password makes Encoding.UTF8.GetBytes throw, which surfaces
                        // wrapped like any other failure.
                        CommandBuilder.Execute(CommandBuilder.Build(EDf3Command.ADMINACCESS, EAccess.Set, new object[] { Encoding.UTF8.GetBytes(password) }, Convert.ToByte(df3User)));
                    }
                }
                else
                {
                    CommandBuilder.Execute(CommandBuilder.Build(EDf3Command.ADMINACCESS, EAccess.Clear));
                }
            }
            catch (System.Exception exception)
            {
                throw new UnauthorizedAccessException("Either the password is not correct ot operation is not allowed", exception);
            }
        }

        public void ChangePassword(string user, string oldPwd, string newPwd)
        {
            try
            {
                EDf3User df3User;
                if (Enum.TryParse(user, true, out df3User))
                {
                    // The old and new passwords are sent UTF-8-encoded and joined with no
                    // separator; for example "ab" and "cd" become the 4 bytes of "abcd".
                    byte[] data = Encoding.UTF8.GetBytes(oldPwd + newPwd);
                    CommandBuilder.Execute(CommandBuilder.Build(EDf3Command.ADMINPASSWORD, EAccess.Set, new object[] { data }, Convert.ToByte(df3User)));
                    return;
                }
                // Thrown inside the try, so callers see it wrapped as UnauthorizedAccessException
                // rather than InvalidOperationException.
                throw new InvalidOperationException("Invalid user");
            }
            catch (System.Exception exception)
            {
                throw new UnauthorizedAccessException("Either the password is not correct ot operation is not allowed", exception);
            }
        }

        /// <summary>
        /// Only the Super user may reset. It logs in as Super and clears the Admin password,
        /// sending the super password as payload and addressing the command to Admin. It then waits
        /// 100 ms and logs out.
        /// </summary>
        public void Reset(string user, string password)
        {
            try
            {
                EDf3User df3User;
                if (Enum.TryParse(user, true, out df3User) && df3User == EDf3User.Super)
                {
                    EnableSecurity(true, user, password);
                    CommandBuilder.Execute(CommandBuilder.Build(EDf3Command.ADMINPASSWORD, EAccess.Clear, new object[] { Encoding.UTF8.GetBytes(password) }, Convert.ToByte(EDf3User.Admin)));

                    Thread.Sleep(100);

                    // Skipped if the clear command throws, so access can remain enabled after a
                    // failed reset.
                    EnableSecurity(false, user, password);
                    return;
                }
                throw new InvalidOperationException("Invalid user");
            }
            catch (System.Exception exception)
            {
                throw new UnauthorizedAccessException("Either the password is not correct or operation is not allowed", exception);
            }
        }
    }
}
