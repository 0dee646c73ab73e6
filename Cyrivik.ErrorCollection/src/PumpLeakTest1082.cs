/*
 * Describes PumpLeakTest 1.0.82 for packaging. GenerateData adds the system information file plus
 * the whole PumpLeakTest folder under the user's roaming application data, and Events returns
 * application log records filtered by "PumpLeakTest".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;

using SystemEnvironment = System.Environment;

namespace Cyrivik.ErrorCollection
{
    public class PumpLeakTest1082 : SoftwareBase
    {
        /// <summary>
        /// Rebuilt on each read, so every call gets a new dictionary; the empty pattern makes
        /// PackageCollection copy the entire directory, and true marks it recursive.
        /// </summary>
        private static Dictionary<FileSystemData, string> _fsData
        {
            get
            {
                string pumpLeakAuditPath = Path.Combine(SystemEnvironment.GetFolderPath(SystemEnvironment.SpecialFolder.ApplicationData), @"Cyrivik Inc\PumpLeakTest");

                return new Dictionary<FileSystemData, string>()
                {
                    { new FileSystemData(new DirectoryInfo(pumpLeakAuditPath), true), string.Empty }
                };
            }
        }

        public PumpLeakTest1082() : base()
        {
        }

        public override bool GenerateData()
        {
            return GenerateData(_fsData);
        }

        public override List<EventRecord>? Events
        {
            get
            {
                return ApplicationEventLogFilter.Filter("PumpLeakTest");
            }
        }

        public override string Id
        {
            // For example "PumpLeakTest 1.0.82", since ToString(3) gives major, minor and build.
            get { return Name + " " + Version.ToString(3); }
        }

        public override string Name
        {
            get { return "PumpLeakTest"; }
        }

        public override Version Version
        {
            get { return new Version(1, 0, 82); }
        }
    }
}
