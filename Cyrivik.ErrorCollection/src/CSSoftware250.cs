using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;


namespace Cyrivik.ErrorCollection
{
    /// <summary>
    /// Settings of the CS Software 2.5.0 Instrument Software
    /// </summary>
    public class CSSoftware250 : SoftwareBase
    {
        private string _applicationFolder = string.Empty;
        private RegExport _regExport = new RegExport();

        /// <summary>
        /// Initializes a new instance of the <see cref="CSSoftware250" /> class.
        /// </summary>
        public CSSoftware250()
        {
            // Lets the user attach CS2 batch files through a file dialog filtered to *.batch.
            this.UserFile = new UserFile(true, ".batch", @"CS2 Batch Files (*.batch)|*.batch");
        }

        /// <summary>
        /// Same registry lookup as CS2LDSoftwareBase, with the TypeLib GUID fixed in code. The
        /// result is cached after the first success.
        /// </summary>
        private bool GetApplicationFolder()
        {
            if (!string.IsNullOrWhiteSpace(this._applicationFolder))
            {
                return true;
            }

            using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"TypeLib\{4128544F-9C54-4E52-BDE1-185258CBAD2B}\1.0\0\win32"))
            {
                if (key != null)
                {
                    var fileName = Path.GetDirectoryName(key.GetValue(null) as string);
                    if (!string.IsNullOrEmpty(fileName) &&
                        Directory.Exists(fileName))
                    {
                        this._applicationFolder = fileName;
                        return true;
                    }
                }
            }

            return false;
        }

        protected override string SoftwareVersion
        {
            get
            {
                if (this.GetApplicationFolder())
                {
                    var version = FileVersionInfo.GetVersionInfo(Path.Combine(this._applicationFolder, "CSx.exe"));
                    // Reads the file version of CSx.exe from the folder found in the registry.
                    return string.Format(@"CS2 software version: {0}", version.FileVersion);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Generates the error collection data of the CS Software 2.5.0 Instrument Software
        /// </summary>
        public override bool GenerateData()
        {
            if (!this.GenerateData(null))
            {
                return false;
            }

            if (this.GetApplicationFolder())
            {
                var logFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "CYRIVIK, Inc\\Jallatix CS Software\\Logs");

                // i=0 is nlog.active.log, and i=1..30 map to nlog.archive.0.log through
                // nlog.archive.29.log. Files that don't exist are skipped.
                for (int i = 0; i < 31; i++)
                {
                    var file = i == 0 ? @"nlog.active.log" : string.Format(@"nlog.archive.{0}.log", i - 1);
                    if (File.Exists(Path.Combine(logFolder, file)))
                    {
                        this.FileSystemData.Add(new FileSystemData(new DirectoryInfo(logFolder), false), file);
                    }
                }

                // Exports under the same registry folder as CS2 2.5.1, but with its own export
                // name.
                this._regExport.Export(@"Jallatix\CSX", @"CSX250", this.FileSystemData);
                return true;
            }

            // With no registry entry, nothing beyond the base data is collected and the method
            // returns false.
            return false;
        }

        /// <summary>
        /// List of event record of the CS Software 2.5.0 Instrument Software
        /// </summary>
        public override List<EventRecord> Events => this.ApplicationEventLogFilter.Filter(@"CS2");

        /// <summary>
        /// Identifier of the CS Software 2.5.0 Instrument Software
        /// </summary>
        public override string Id
        {
            get { return this.Name + " " + this.Version.ToString(3); }
        }

        /// <summary>
        /// Instrument Software name of the CS Software 2.5.0 Instrument Software
        /// </summary>
        public override string Name
        {
            get { return "Jallatix CS Software"; }
        }

        /// <summary>
        /// Version number of the CS Software 2.5.0 Instrument Software
        /// </summary>
        public override Version Version
        {
            get { return new Version(2, 5, 0); }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The null check makes Dispose safe to call more than once.
            if (disposing && this._regExport != null)
            {
                this._regExport.Dispose();
                this._regExport = null;
            }

            base.Dispose(disposing);
        }
    }
}
