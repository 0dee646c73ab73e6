namespace Cyrivik.ErrorCollection
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;

    /// <summary>
    /// Settings of the CS2 Software 2.5.1 Instrument Software
    /// </summary>
    public abstract class CS2LDSoftwareBase : SoftwareBase
    {
        /// <summary>
        /// Caches the install folder once it has been resolved from the registry; an empty string
        /// means not yet found.
        /// </summary>
        private string _applicationFolder = string.Empty;
        private RegExport _regExport = new RegExport();

        /// <summary>
        /// Gets the manufacturer.
        /// </summary>
        /// <value>
        /// The manufacturer.
        /// </value>
        protected abstract string Manufacturer { get; }

        /// <summary>
        /// Gets the product.
        /// </summary>
        /// <value>
        /// The product.
        /// </value>
        protected abstract string Product { get; }

        /// <summary>
        /// Gets the event filter.
        /// </summary>
        /// <value>
        /// The event filter.
        /// </value>
        protected abstract string[] EventFilter { get; }

        /// <summary>
        /// Gets the log folder.
        /// </summary>
        /// <value>
        /// The log folder.
        /// </value>
        protected abstract string LogFolder { get; }

        /// <summary>
        /// Gets the registrt folder.
        /// </summary>
        /// <value>
        /// The registrt folder.
        /// </value>
        protected abstract string RegFolder { get; }

        /// <summary>
        /// Gets the name of export.
        /// </summary>
        /// <value>
        /// The name of export.
        /// </value>
        protected abstract string ExportName { get; }

        /// <summary>
        /// Gets the application key.
        /// </summary>
        /// <value>
        /// The application key.
        /// </value>
        protected abstract string AppKey { get; }

        /// <summary>
        /// Gets the name of the console log.
        /// </summary>
        /// <value>
        /// The name of the console log.
        /// </value>
        protected abstract string ConsoleLogName { get; }

        public override System.Collections.Generic.List<System.Diagnostics.Eventing.Reader.EventRecord> Events
        {
            // Each name in EventFilter is matched on its own, so an event matching two names
            // appears twice.
            get { return this.ApplicationEventLogFilter.Filter(this.EventFilter); }
        }

        /// <summary>
        /// Identifier of the CS2 Software 2.5.1 Instrument Software
        /// </summary>
        public override string Id
        {
            get { return this.Name + " " + this.Version.ToString(3); }
        }

        /// <summary>
        /// Instrument Software name of the CS2 Software 251 Instrument Software
        /// </summary>
        public override string Name
        {
            // For example, "Jallatix" and "CS2" give "Jallatix CS2 software".
            get { return this.Manufacturer + " " + this.Product + " software"; }
        }

        protected override string SoftwareVersion
        {
            get
            {
                // The registry lookup decides both whether the version line appears and where
                // CSx.exe is read from.
                if (this.GetApplicationFolder())
                {
                    var version = FileVersionInfo.GetVersionInfo(Path.Combine(this._applicationFolder, "CSx.exe"));
                    return string.Format(this.Product + " sofrware version: {0}", version.FileVersion);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Generates the error collection data of the CS2 Software 2.5.1 Instrument Software
        /// </summary>
        public override bool GenerateData()
        {
            if (!this.GenerateData(null))
            {
                return false;
            }

            // An empty ConsoleLogName skips the console log; CS2 2.5.1 uses "".
            if (!string.IsNullOrWhiteSpace(this.ConsoleLogName))
            {
                if (File.Exists(Path.Combine(Path.GetTempPath(), this.ConsoleLogName)))
                {
                    this.FileSystemData.Add(
                        new FileSystemData(new DirectoryInfo(Path.GetTempPath()), false),
                        this.ConsoleLogName);
                }
            }

            if (this.GetApplicationFolder())
            {
                var logFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    this.LogFolder);

                // Checks up to 31 files: i=0 is nlog.active.log, and i=1..30 map to
                // nlog.archive.0.log through nlog.archive.29.log.
                for (int i = 0; i < 31; i++)
                {
                    var file = i == 0 ? "nlog.active.log" : string.Format("nlog.archive.{0}.log", i - 1);
                    if (File.Exists(Path.Combine(logFolder, file)))
                    {
                        this.FileSystemData.Add(new FileSystemData(new DirectoryInfo(logFolder), false), file);
                    }
                }

                // Runs only when the application folder was found; the export output is added to
                // FileSystemData.
                this._regExport.Export(this.RegFolder, this.ExportName, this.FileSystemData);
                return true;
            }

            // Returns false when the TypeLib registration cannot be found. The console log may
            // already have been added by then.
            return false;
        }

        private bool GetApplicationFolder()
        {
            if (!string.IsNullOrWhiteSpace(this._applicationFolder))
            {
                return true;
            }

            // The install directory is taken from the default value of the COM type library's
            // win32 path registration.
            using (var key = Registry.ClassesRoot.OpenSubKey(@"TypeLib\" + this.AppKey + @"\1.0\0\win32"))
            {
                if (key != null)
                {
                    // The registered value is a file path, so only its directory is kept. A
                    // missing value gives null, and the check below rejects it.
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

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
        /// resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // Only disposes the exporter once. Setting it to null makes repeated Dispose calls do
            // nothing.
            if (disposing && this._regExport != null)
            {
                this._regExport.Dispose();
                this._regExport = null;
            }

            base.Dispose(disposing);
        }
    }
}
