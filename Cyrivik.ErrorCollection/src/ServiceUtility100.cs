/*
 * Describes Service Utility 1.0.0. GenerateData adds the system information file, then registers
 * the current log and any archived logs found under the common application data folder. Events
 * filters the application log by "ServiceUtility".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;

using SystemEnvironment = System.Environment;

namespace Cyrivik.ErrorCollection
{
    public class ServiceUtility100 : SoftwareBase
    {
        public ServiceUtility100() : base()
        {
        }

        public override bool GenerateData()
        {
            // The base call returns false once data exists, which stops this method from adding
            // the log entries a second time.
            if (!GenerateData(null))
                return false;

            string path = Path.Combine(SystemEnvironment.GetFolderPath(SystemEnvironment.SpecialFolder.CommonApplicationData), @"CYRIVIK, Inc\ServiceUtility\logs");
            
            // Store log.txt
            // Store all the log files in the log archive and they are searched based on log file name pattern.
            for (int i = 0; i < 31; ++i) 
            {
                // Index 0 checks log.txt, and indexes 1 to 30 check archive\log.0000.txt through
                // archive\log.0029.txt; for example, i = 5 gives archive\log.0004.txt.
                var searchPattern = (i == 0) ? @"log.txt" : @$"archive\log.{(i - 1).ToString("D4")}.txt";
                var searchFile = Path.Combine(path, searchPattern);

                if (File.Exists(searchFile))
                    FileSystemData.Add(new FileSystemData(new DirectoryInfo(path), false), searchPattern);
            }

            return true;
        }

        public override List<EventRecord>? Events
        {
            get
            {
                return ApplicationEventLogFilter.Filter("ServiceUtility");
            }
        }

        public override string Id
        {
            get { return Name + " " + Version.ToString(3); }
        }

        public override string Name
        {
            get { return "Service Utility"; }
        }

        public override Version Version
        {
            get { return new Version(1, 0, 0); }
        }
    }
}
