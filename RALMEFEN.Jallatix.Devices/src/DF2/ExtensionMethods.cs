/*
 * Runs a request/response exchange over any ICommunication. Execute writes the command text, waits
 * 25 ms, and reads a reply with up to three attempts. It then wraps the trimmed reply in a
 * Df2Response tied to the command.
 */
using RALMEFEN.Jallatix.Devices.DF2;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using System;
using System.Threading;

namespace RALMEFEN.Jallatix.Devices.Df2
{
    internal static class ExtensionMethods
    {
        static readonly short _retryCount = 3;

        static Df2Response ToDF2Response(this string data, ICommand command)
        {
            // An empty or missing reply, including the null returned after three failed reads,
            // gives the default Df2Response.
            if (string.IsNullOrEmpty(data))
                return default(Df2Response);
            return new Df2Response(command, data.Trim(new[] { '\r', '\n', ' ' }));
        }

        internal static Df2Response Execute(this ICommunication communication, ICommand command)
        {
            return WriteToDevice(communication, command).ReadFromDevice().ToDF2Response(command);
        }

        internal static ICommunication WriteToDevice(this ICommunication communication, ICommand command)
        {
            try
            {
                communication.Write(command.Data.ToString());
                Thread.Sleep(25);
                return communication;
            }
            catch (System.Exception ex)
            {
                // Callers receive a plain System.Exception with the original message; the original
                // exception type and stack are not kept.
                throw new System.Exception(ex.Message);
            }

        }

        internal static string ReadFromDevice(this ICommunication communication)
        {
            var tryCount = _retryCount;
            // Post-decrement from 3 gives exactly three attempts. A ReadLine that returns, even
            // with an empty string, ends the loop at once; a throw is ignored and followed by a 25
            // ms pause.
            while (tryCount-- > 0)
            {
                try
                {
                    return communication.ReadLine();
                }
                catch { }
                Thread.Sleep(25);
            }
            return default(string);
        }
    }
}
