/*
 * Extends NexygenPlus400 for a different layout. Dumps and logs are still taken from the temp
 * folder, but MTLocal.ini is read from a fixed folder under common application data, and two log
 * files from its Logs subfolder are added. The install-folder lookup still decides whether these
 * extra files are collected at all. The shared-folder and registry-export steps repeat those of
 * the base class.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Cyrivik.ErrorCollection
{
    public class NexygenPlus410 : NexygenPlus400
    {
        protected static string AppDataFolder
        {
            get
            {
                // Typically resolves to C:\ProgramData, giving C:\ProgramData\Zenletix Instruments
                // Ltd\NexygenPlus.
                string f = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(f, "Zenletix Instruments Ltd\\NexygenPlus");
            }
        }

        /// <summary>
        /// This is static, so NexygenPlus416 can use it inside instance field initializers.
        /// </summary>
        protected static string AppLogsFolder
        {
            get
            {
                return Path.Combine(NexygenPlus410.AppDataFolder, "Logs");
            }
        }

        /// <summary>
        /// Has the same entries as the base list, except that the error log is sought in the temp
        /// folder rather than on the desktop. Both lists are built at construction, but
        /// GenerateBaseData here uses only this one.
        /// </summary>
        protected Dictionary<FileSystemData, string> _fs410Data = new Dictionary<FileSystemData, string>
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
            {new FileSystemData(new FileInfo(Path.Combine(Path.GetTempPath(), "MTTNG Error Log.txt")), false), string.Empty}
        };

        public NexygenPlus410() { }

        /// <summary>
        /// GenerateData calls this first. NexygenPlus416 overrides it again and keeps this class's
        /// GenerateData.
        /// </summary>
        protected override bool GenerateBaseData()
        {
            return GenerateData(_fs410Data);
        }

        public override bool GenerateData()
        {
            if (!GenerateBaseData())
            {
                return false;
            }

            // The install folder only gates this step: none of the added paths use
            // _applicationFolder. Without it, though, the method returns false and nothing below
            // is added.
            if (GetApplicationFolder())
            {
                // These two logs are added without checking whether they exist.
                FileSystemData.Add(new FileSystemData(new FileInfo(Path.Combine(NexygenPlus410.AppLogsFolder, "SecurityConfigurator.active.log")), false), string.Empty);
                FileSystemData.Add(new FileSystemData(new FileInfo(Path.Combine(NexygenPlus410.AppLogsFolder, "Licensing.active.log")), false), string.Empty);

                // Unlike NexygenPlus400, this version reads MTLocal.ini from AppDataFolder rather
                // than from the install folder.
                string s = Path.Combine(AppDataFolder, "MTLocal.ini");
                if (File.Exists(s))
                {
                    _mtlocalIniPath = s;
                    FileSystemData.Add(new FileSystemData(new FileInfo(_mtlocalIniPath), false), string.Empty);

                    IniFile ini = new IniFile(_mtlocalIniPath);

                    // As in the base class, a missing Config/Folder value leaves a relative path
                    // to MTShared.ini.
                    string sharedfolder = ini.ReadValue("Config", "Folder");
                    string p = Path.Combine(sharedfolder, "MTShared.ini");

                    if (File.Exists(p))
                    {
                        _sharedFolder = sharedfolder;
                        _mtsharedIniPath = p;

                        FileSystemData.Add(new FileSystemData(new FileInfo(_mtsharedIniPath), false), string.Empty);
                        FileSystemData.Add(new FileSystemData(new FileInfo(Path.Combine(sharedfolder, "Nexygen5.vba")), false), string.Empty);
                        FileSystemData.Add(new FileSystemData(new FileInfo(Path.Combine(sharedfolder, "scales.cfg")), false), string.Empty);

                        string[] languages = Directory.GetFiles(sharedfolder, "*.lng");
                        foreach (string language in languages)
                        {
                            FileSystemData.Add(new FileSystemData(new FileInfo(language), false), string.Empty);
                        }
                    }

                    // When MTLocal.ini is absent, this export and the shared files are skipped,
                    // but the method still returns true.
                    _regExport.Export("Zenletix", "NPZenletix", FileSystemData);
                }
                return true;
            }

            return false;
        }

        public override Version Version
        {
            get { return new Version(4, 1, 0); }
        }
    }
}
