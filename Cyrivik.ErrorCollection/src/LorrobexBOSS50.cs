/*
 * Describes one application to SoftwareBase: which crash dumps and log file to collect, which
 * application-event source to keep, and the name and version that form its Id. GenerateData passes
 * the file list to the base overload, which does the collecting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;

namespace Cyrivik.ErrorCollection
{
    public class LorrobexBOSS50 : SoftwareBase
    {
        /// <summary>
        /// This is a property, so each read builds a new dictionary and resolves the temp and
        /// common-data paths at that moment. Each key is a location. Its value is a search pattern,
        /// or an empty string when the key names a single file.
        /// </summary>
        private static Dictionary<FileSystemData, string> _fsData
        {
            get
            {
                return new Dictionary<FileSystemData, string>
                {
                    {new FileSystemData( new DirectoryInfo(Path.GetTempPath()), false), "BossUI*.dmp"},
                    {new FileSystemData(new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CYRIVIK, Inc\\Lorrobex.BOSS\\logs\\log.txt")), false), string.Empty }
                };
            }
        }

        public LorrobexBOSS50()
        {
            UserFile = new UserFile(true, ".boss", "Data Files (*.boss)|*.boss");
        }

        public override bool GenerateData()
        {
            return GenerateData(_fsData);
        }

        public override List<EventRecord> Events
        {
            get
            {
                ApplicationEventLogFilter f = ApplicationEventLogFilter;
                return f.Filter("BossUI");
            }
        }

        public override string Id
        {
            // Three version components give an Id such as Lorrobex B.O.S.S. 5.0.0.
            get { return Name + " " + Version.ToString(3); }
        }

        public override string Name
        {
            get
            {
                return "Lorrobex B.O.S.S.";
            }
        }

        public override Version Version
        {
            get { return new Version(5, 0, 0); }
        }
    }
}
