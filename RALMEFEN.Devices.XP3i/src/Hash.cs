using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NLog;
using RALMEFEN.Devices.XP3i.Models;

namespace RALMEFEN.Devices.XP3i
{
    /// <summary>
    ///     Hash used to allow the meter to know the csv data file was not modified by a third party.
    ///     Hash is appended on the bottom of the csv data file. The hash is generated from the log endtime,log size and serialnumber.
    /// </summary>
    public class Hash
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The input is EndTime in invariant-culture text, followed by Size and the serial number,
        /// so the hash is the same on every machine. A failure returns an empty list rather than
        /// throwing.
        /// </summary>
        public List<HashInfo> MakeHash(LogDataToHash data)
        {
            try
            {
                Logger.Info($"Creating hash for log:{data.Log.Name}. SN:{data.SerialNumber}");
                var selectedAlgorithm = "SHA256";
                var metaDataToHash = data.Log.EndTime?.ToString(CultureInfo.InvariantCulture) + data.Log.Size.ToString() + data.SerialNumber;
                
                return new List<HashInfo>()
                {
                    new HashInfo()
                    {
                        AlgoIdentifier = selectedAlgorithm,
                        HashValue = HashIt(metaDataToHash, selectedAlgorithm)
                    }
                };
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return new List<HashInfo>();
            }
        }

        private string HashIt(string metaDataToHash, string algoHashId)
        {
            byte[] metaDataBytes = Encoding.UTF8.GetBytes(metaDataToHash);
            using (var algo = HashAlgorithm.Create(algoHashId))
            {
                // If the algorithm name does not resolve, the hash of an empty array is used, so
                // the value is an empty string.
                return BitConverter.ToString(algo?.ComputeHash(metaDataBytes) ?? Array.Empty<byte>())
                    .Replace("-", "");
            }
        }
    }
}
