/*
 * Shared base for software descriptions. It holds the FileSystemData map, the additional files, a
 * disabled default UserFile and an event log filter. Its protected GenerateData writes
 * SystemInformation.txt to the temp folder and adds it to the map ahead of the product's own
 * entries, and subclasses call it from their GenerateData. Dispose deletes that file, so it should
 * run after packaging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;

namespace Cyrivik.ErrorCollection
{
    public abstract class SoftwareBase : ISoftware, IDisposable
    {
        private readonly ApplicationEventLogFilter _applicationEventLogFilter = new();
        private Dictionary<FileSystemData, string> _fileSystemData = new();

        private string _tempFileName = string.Empty;
        private bool disposedValue;

        public SoftwareBase()
        {
            // The default is disabled, so PackageCollection shows no dialog unless a subclass
            // overrides or replaces it.
            UserFile = new UserFile(false, string.Empty, string.Empty);
        }

        public abstract bool GenerateData();

        public abstract List<EventRecord>? Events { get; }

        public Dictionary<FileSystemData, string> FileSystemData => _fileSystemData;

        public abstract string Id { get; }

        public abstract string Name { get; }

        public virtual UserFile UserFile { get; set; }

        public List<string> AdditionalFiles { get; } = new List<string>();

        public abstract Version Version { get; }

        /// <summary>
        /// Subclasses may override this to put a version line at the top of the system information
        /// file; empty or whitespace writes nothing.
        /// </summary>
        protected virtual string SoftwareVersion => string.Empty;

        protected ApplicationEventLogFilter ApplicationEventLogFilter
        {
            get
            {
                return _applicationEventLogFilter;
            }
        }

        private void GenerateSystemInformation()
        {
            // The name is fixed rather than random, so each instance writes and later deletes the
            // same temp path.
            _tempFileName = Path.Combine(Path.GetTempPath(), "SystemInformation.txt");
            using (StreamWriter sw = new StreamWriter(_tempFileName))
            {
                var softwareVersion = SoftwareVersion;
                if (!string.IsNullOrWhiteSpace(softwareVersion))
                {
                    sw.WriteLine(softwareVersion);
                    sw.WriteLine();
                }
                OSVersionHelper.GetSummary(sw);
                sw.WriteLine();
                HardwareInfoHelper.GetSummary(sw);
                sw.WriteLine();
                EnvironmentInfoHelper.GetSummary(sw);
                sw.WriteLine();
                MSOfficeInfo.GetSummary(sw);
            }

            _fileSystemData.Add(new FileSystemData(new FileInfo(_tempFileName), false), string.Empty);
        }

        protected bool GenerateData(Dictionary<FileSystemData, string>? fsData)
        {
            // Once anything is in the map this returns false without changes, so data is generated
            // only once per instance.
            if (_fileSystemData.Count > 0)
                return false;

            GenerateSystemInformation();

            if (fsData != null)
            {
                foreach (var fs in fsData)
                {
                    // Dictionary.Add throws if a key is already present.
                    _fileSystemData.Add(fs.Key, fs.Value);
                }
            }

            return true;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (!string.IsNullOrWhiteSpace(_tempFileName) && File.Exists(_tempFileName))
                        File.Delete(_tempFileName);
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
