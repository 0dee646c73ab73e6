/*
 * Moves the dump and log search from the temp folder to the Logs folder under common application
 * data. Everything else in NexygenPlus410's collection stays as it is; only the base file list and
 * Version differ, and GenerateData is inherited.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Cyrivik.ErrorCollection
{
    public class NexygenPlus416 : NexygenPlus410
    {
        /// <summary>
        /// Built from the static AppLogsFolder, which an instance field initializer is allowed to
        /// reference. The patterns and file names match _fs410Data; only the folder differs.
        /// </summary>
        protected Dictionary<FileSystemData, string> _fs417Data = new Dictionary<FileSystemData, string>
        {
            {new FileSystemData( new DirectoryInfo(AppLogsFolder), false), "MTContainer*.dmp"},
            {new FileSystemData( new DirectoryInfo(AppLogsFolder), false), "MTTestHost*.dmp"},
            {new FileSystemData( new DirectoryInfo(AppLogsFolder), false), "LDCon*.dmp"},
            {new FileSystemData( new DirectoryInfo(AppLogsFolder), false), "MTEZCon*.dmp"},
            {new FileSystemData( new DirectoryInfo(AppLogsFolder), false), "EuroCon*.dmp"},
            {new FileSystemData( new DirectoryInfo(AppLogsFolder), false), "LimessVE*.dmp"},
            {new FileSystemData( new DirectoryInfo(AppLogsFolder), false), "MTMVCon*.dmp"},
            {new FileSystemData(new FileInfo(Path.Combine(AppLogsFolder, "LDCon.log")), false), string.Empty},
            {new FileSystemData(new FileInfo(Path.Combine(AppLogsFolder, "MTEZCon.log")), false), string.Empty},
            {new FileSystemData(new FileInfo(Path.Combine(AppLogsFolder, "LimessVE.log")), false), string.Empty},
            {new FileSystemData(new FileInfo(Path.Combine(AppLogsFolder, "MTTNG Error Log.txt")), false), string.Empty}
        };

        public NexygenPlus416()
        {
        }

        /// <summary>
        /// The inherited GenerateData uses this list in place of _fs410Data.
        /// </summary>
        protected override bool GenerateBaseData()
        {
            return GenerateData(_fs417Data);
        }

        public override Version Version
        {
            get { return new Version(4, 1, 6); }
        }

    }
}
