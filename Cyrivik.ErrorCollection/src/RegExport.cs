/*
 * Exports a registry key under both HKEY_CURRENT_USER\SOFTWARE and HKEY_LOCAL_MACHINE\SOFTWARE to
 * .reg files in the temp folder by running regedit elevated. It then registers each file in the
 * caller's FileSystemData map so PackageCollection copies it. Dispose deletes both exported files,
 * so it should run only after the package has been collected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Cyrivik.ErrorCollection
{
    public class RegExport : IDisposable
    {
        private string _hkcuExportPath = string.Empty;
        private string _hklmExportPath = string.Empty;
        private bool disposedValue;

        public static void ExportKey(string regKey, string savePath)
        {
            // Embedded quotes are stripped and the value re-wrapped, so a path or key containing
            // spaces stays one argument; null becomes an empty quoted string.
            string argsSavePath = "\"" + (savePath ?? string.Empty).Replace("\"", string.Empty) + "\"";
            string argsRegKey = "\"" + (regKey ?? string.Empty).Replace("\"", string.Empty) + "\"";
            string fileName = "regedit.exe";

            using Process process = new Process();
            try
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = "/e " + argsSavePath + " " + argsRegKey;
                process.StartInfo.UseShellExecute = true;
                // The runas verb asks for elevation and needs UseShellExecute; if the prompt is
                // declined, Start throws and the catch below handles it.
                process.StartInfo.Verb = "runas";
                if (process.Start())
                    process.WaitForExit();
            }
            catch (Exception e)
            {
                var err = String.Format("Failed to export key {0}: {1}", regKey, e.Message);
                // The error text takes the place of the .reg file, so the package still shows why
                // the key is missing.
                File.WriteAllText(savePath, err);
            }
        }

        public void Export(string keyName, string fileNamePrefix, Dictionary<FileSystemData, string> fsData)
        {
            _hkcuExportPath = Path.Combine(Path.GetTempPath(), fileNamePrefix + "HKCU.reg");
            ExportKey($"HKEY_CURRENT_USER\\SOFTWARE\\{keyName}", _hkcuExportPath);
            // The entry is added even if regedit wrote nothing; PackageCollection then writes an
            // ErrorN.txt note for that path.
            fsData.Add(new FileSystemData(new FileInfo(_hkcuExportPath), false), string.Empty);

            _hklmExportPath = Path.Combine(Path.GetTempPath(), fileNamePrefix + "HKLM.reg");
            ExportKey($"HKEY_LOCAL_MACHINE\\SOFTWARE\\{keyName}", _hklmExportPath);
            fsData.Add(new FileSystemData(new FileInfo(_hklmExportPath), false), string.Empty);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Whitespace paths mean Export never ran, so there is nothing to delete.
                    if (!string.IsNullOrWhiteSpace(_hkcuExportPath) && File.Exists(_hkcuExportPath))
                        File.Delete(_hkcuExportPath);

                    if (!string.IsNullOrWhiteSpace(_hklmExportPath) && File.Exists(_hklmExportPath))
                        File.Delete(_hklmExportPath);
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
