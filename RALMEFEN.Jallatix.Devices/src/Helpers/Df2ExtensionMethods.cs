/*
 * Extension methods that send a command over an ICommunication and turn the reply into a
 * DeviceResponse. Execute writes the command's bytes, reads a reply in up to three attempts, cuts
 * out the payload by its count byte and wraps it. A missing or malformed reply yields null rather
 * than an exception.
 */
using NLog;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using System;
using System.Linq;

namespace RALMEFEN.Jallatix.Devices.Helpers
{
    internal static class Df2ExtensionMethods
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static readonly short _lengthPosition = 2;
        private static readonly short _retryCount = 3;
        private static readonly int _numberOfBytes = 1024;

        internal static void Write(this ICommunication communication, ICommand command)
        {
            try
            {
                // The as cast passes null when Data is not a byte array.
                communication.WriteAsync(command.Data as byte[]);
            }
            catch (System.Exception ex)
            {
                _logger.Debug(ex.Message);
                throw new System.Exception(ex.Message);
            }
        }

        internal static byte[] ReadBuffer(this ICommunication communication)
        {
            return communication.GetResponseFromDevice();
        }

        internal static DeviceResponse Execute(this ICommunication communication , ICommand command)
        {
            communication.Write(command);
            return communication.GetResponseFromDevice().ExtractDataFromResponse().CreateResponseObject(command);
        }

        private static DeviceResponse CreateResponseObject(this byte[] data, ICommand command)
        {
            return data != null ? new DeviceResponse(data, command) : null;
        }

        /// <summary>
        /// Byte 2 holds the payload count, and the payload starts at byte 3: a 7-byte reply with a
        /// count of 3 gives bytes 3 to 5. A zero count, or a reply shorter than 3 + count bytes,
        /// yields null.
        /// </summary>
        private static byte[] ExtractDataFromResponse(this byte[] response)
        {
            return response != null &&
                   response.Length > _lengthPosition &&
                   response[_lengthPosition] != 0 &&
                   response.Length > _lengthPosition + response[_lengthPosition]
                       ? response.ToList().GetRange(_lengthPosition + 1, response[_lengthPosition]).ToArray()
                       : null;
        }


        /// <summary>
        /// Returns the first read that does not throw; after three failed reads it logs and returns
        /// null.
        /// </summary>
        private static byte[] GetResponseFromDevice(this ICommunication communication)
        {
            var retries = _retryCount;
            do
            {
                try
                {
                    return communication.Read(_numberOfBytes);
                }
                catch (System.Exception ex)
                {
                    _logger.Debug(ex.Message);
                }
                retries--;
            }
            while (retries > 0);

            _logger.Debug("No response");
            return null;
        }

    }
}
