/*
 * Gathers diagnostic files for an installed application. It first collects dump and log files from
 * the temp folder and the desktop. Once the install folder is found through a type-library
 * registry entry, it also collects the local INI file, the shared folder that INI names along with
 * that folder's INI, script, config and language files, and a registry export. Derived versions
 * reuse the cached folder and INI paths in the protected fields, and override GenerateBaseData to
 * swap the fixed file list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using Microsoft.Win32;

namespace Cyrivik.ErrorCollection
{
    public class NexygenPlus400 : SoftwareBase
    {
        /// <summary>
        /// Once found, the folder is cached in _applicationFolder and later calls return true at
        /// once. The HELPDIR default value is used only when it names an existing directory.
        /// Otherwise the method returns false and the lookup runs again on the next call.
        /// </summary>
        protected bool GetApplicationFolder()
        {
            if (!string.IsNullOrWhiteSpace(_applicationFolder))
            {
                return true;
            }

            using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey("TypeLib\\{43DE793E-A585-47A2-A2B2-F6FCD73B6687}\\1.0\\HELPDIR"))
            {
                if (rk != null)
                {
                    string s = rk.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(s))
                    {
                        if (Directory.Exists(s))
                        {
                            _applicationFolder = s;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        protected override string SoftwareVersion
        {
            get
            {
                if (GetApplicationFolder())
                {
                    FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(_applicationFolder, @"MTContainer.exe"));
                    return string.Format("{0} version: {1}", Name, versionInfo.FileVersion);
                }

                return string.Empty;
            }
        }

        protected string _applicationFolder = string.Empty;
        protected string _sharedFolder = string.Empty;
        protected string _mtlocalIniPath = string.Empty;
        protected string _mtsharedIniPath = string.Empty;
        /// <summary>
        /// This object owns the exporter and releases it in Dispose.
        /// </summary>
        protected RegExport _regExport = new RegExport();

        /// <summary>
        /// Each key is a location and each value a file-name pattern; an empty value marks an entry
        /// that names one file. Paths resolve when the object is constructed.
        /// </summary>
        protected Dictionary<FileSystemData, string> _fsData = new Dictionary<FileSystemData, string>
        {
            {new FileSystemData( new DirectoryInfo(Path.GetTempPath()), false), "MTContainer*.dmp"},
            {new FileSystemData( new DirectoryInfo(Path.GetTempPath()), false), "MTTestHost*.dmp"},
            {new FileSystemData( new DirectoryInfo(Path.GetTempPath()), false), "LDCon*.dmp"},
            {new FileSystemData( new DirectoryInfo(Path.GetTempPath()), false), "MTEZCon*.dmp"},
            {new FileSystemData( new DirectoryInfo(Path.GetTempPath()), false), "EuroCon*.dmp"},
            {new FileSystemData( new DirectoryInfo(Path.GetTempPath()), false), "LimessVE*.dmp"},
            {new FileSystemData( new DirectoryInfo(Path.GetTempPath()), false), "MTMVCon*.dmp"},
            {new FileSystemData(new FileInfo(Path.Combine(Path.GetTempPath(), "LDCon.log")), false), string.Empty},
            {new FileSystemData(new FileInfo(Path.Combine(Path.GetTempPath(), "MTEZCon.log")), false), string.Empty},
            {new FileSystemData(new FileInfo(Path.Combine(Path.GetTempPath(), "LimessVE.log")), false), string.Empty},
            {new FileSystemData(new FileInfo(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "MTTNG Error Log.txt")), false), string.Empty}
        };

        public NexygenPlus400()
        {
            UserFile = new UserFile(true, ".batch", "NexygenPlus Batch Files (*.batch)|*.batch");
        }

        /// <summary>
        /// Later versions override this to supply their own list. GenerateData calls it first and
        /// returns false if it fails.
        /// </summary>
        protected virtual bool GenerateBaseData()
        {
            return GenerateData(_fsData);
        }

        /// <summary>
        /// Returns true whenever the install folder is found, even if MTLocal.ini is missing. In
        /// that case the INI files, the shared files and the registry export are all skipped.
        /// </summary>
        public override bool GenerateData()
        {
            if (!GenerateBaseData())
            {
                return false;
            }

            if (GetApplicationFolder())
            {
                string s = Path.Combine(_applicationFolder, "MTLocal.ini");
                if (File.Exists(s))
                {
                    _mtlocalIniPath = s;
                    FileSystemData.Add(new FileSystemData(new FileInfo(_mtlocalIniPath), false), string.Empty);

                    IniFile ini = new IniFile(_mtlocalIniPath);

                    // A missing Config/Folder value gives "", so p becomes the relative path
                    // "MTShared.ini", which is checked against the current directory.
                    string sharedfolder = ini.ReadValue("Config", "Folder");
                    string p = Path.Combine(sharedfolder, "MTShared.ini");

                    if (File.Exists(p))
                    {
                        _sharedFolder = sharedfolder;
                        _mtsharedIniPath = p;

                        FileSystemData.Add(new FileSystemData(new FileInfo(_mtsharedIniPath), false), string.Empty);
                        // These two files and the language files are added without the existence
                        // check that the INI files get.
                        FileSystemData.Add(new FileSystemData(new FileInfo(Path.Combine(sharedfolder, "Nexygen5.vba")), false), string.Empty);
                        FileSystemData.Add(new FileSystemData(new FileInfo(Path.Combine(sharedfolder, "scales.cfg")), false), string.Empty);

                        string[] languages = Directory.GetFiles(sharedfolder, "*.lng");
                        foreach (string language in languages)
                        {
                            FileSystemData.Add(new FileSystemData(new FileInfo(language), false), string.Empty);
                        }
                    }

                    // The export runs whenever MTLocal.ini exists, even when the shared folder was
                    // not found.
                    _regExport.Export("Zenletix", "NPZenletix", FileSystemData);
                }
                return true;
            }

            return false;
        }

        public override List<EventRecord> Events
        {
            get
            {
                ApplicationEventLogFilter f = ApplicationEventLogFilter;
                return f.Filter(new string[] { "MTContainer", "MTTestHost", "LDCon", "MTEZCon" });
            }
        }

        public override string Id
        {
            get { return Name + " " + Version.ToString(3); }
        }

        public override string Name
        {
            get
            {
                return "NexygenPlus";
            }
        }

        public override Version Version
        {
            get { return new Version(4, 0, 0); }
        }

        /// <summary>
        /// The exporter is released only on an explicit Dispose and then set to null, so a second
        /// call skips it. The base cleanup always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _regExport != null)
            {
                _regExport.Dispose();
                _regExport = null;
            }

            base.Dispose(disposing);
        }
    }
}
