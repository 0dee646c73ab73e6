namespace Cyrivik.ErrorCollection
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Eventing.Reader;
    using System.IO;

    /// <summary>
    /// Settings of the ForceTest 1.0 Instrument Software
    /// </summary>
    public class ForceTest100 : SoftwareBase
    {

        /// <summary>
        /// Gets the full-path of the ForceTest project hist-log-file.
        /// </summary>
        private static Dictionary<FileSystemData, string> _fsData
        {
            get
            {
                // New keys are built on each read. The ForceTestData path is wrapped as a
                // FileInfo, so it is treated as a file, not a folder.
                return new Dictionary<FileSystemData, string>
                {
                    {new FileSystemData(new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CYRIVIK, Inc\Jallatix ForceTest\AppLog\ForceTestLog.txt")),false), string.Empty},
                    {new FileSystemData(new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CYRIVIK, Inc\Jallatix ForceTest\AppData\ForceTestData")),false), string.Empty}
                };
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ForceTest100" /> class.
        /// </summary>
        public ForceTest100()
        {
        }

        /// <summary>
        /// Generates the error collection data of the ForceTest 1.0 Instrument Software
        /// </summary>
        public override bool GenerateData()
        {
            // Collects only the two fixed ForceTest paths, with no age filtering.
            return this.GenerateData(_fsData);
        }

        /// <summary>
        /// List of event record of the ForceTest 1.0 Instrument Software
        /// </summary>
        public override List<EventRecord> Events => this.ApplicationEventLogFilter.Filter("ForceTest");

        /// <summary>
        /// Identifier of the ForceTest 1.0 Instrument Software
        /// </summary>
        public override string Id
        {
            get { return this.Name + " " + this.Version.ToString(3); }
        }

        /// <summary>
        /// Instrument Software name of the ForceTest 1.0 Instrument Software
        /// </summary>
        public override string Name
        {
            get { return "ForceTest"; }
        }

        /// <summary>
        /// Version number of the ForceTest 1.0 Instrument Software
        /// </summary>
        public override Version Version
        {
            get { return new Version(1, 0, 0); }
        }
    }
}
