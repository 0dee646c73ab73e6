/*
 * Builds a zip diagnostic package for one ISoftware. It copies the registered files and
 * directories, an optional file picked by the user, the additional files and the event
 * descriptions into a new random temp directory, then compresses that directory to a second random
 * temp path and returns it. A missing entry produces a numbered ErrorN.txt note instead of
 * stopping the run. Collect only reads FileSystemData, so it packages whatever GenerateData has
 * already added.
 */
using System;
using System.IO;
using System.IO.Compression;
using NLog;
using Microsoft.VisualBasic.FileIO;
using System.Windows.Forms;

namespace Cyrivik.ErrorCollection
{
    public class PackageCollection
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly ISoftware _software;

        public PackageCollection(ISoftware software)
        {
            _software = software;
        }

        public FileInfo Collect()
        {
            Logger.Info("Collecting logs for software " + _software.Name);

            // A random name per call keeps separate collections from sharing one staging folder.
            var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var tempDirectory = new DirectoryInfo(tempPath);
            tempDirectory.Create();

            // Counts missing entries so each gets its own note: Error1.txt, Error2.txt, and so on.
            int errorId = 1;
            foreach (var item in _software.FileSystemData)
            {
                var path = item.Key.Path;
                if (!path.Exists)
                {
                    using StreamWriter sw = File.CreateText(Path.Combine(tempDirectory.FullName, $"Error{errorId++}.txt"));
                    sw.WriteLine(path.FullName + " is not include in the diagnostic package because it did not exist.");
                    continue;
                }

                // Files land at the package root under their own name; File.Copy throws if a file
                // with that name has already been copied there.
                if (path is FileInfo)
                    File.Copy(path.FullName, Path.Combine(tempDirectory.FullName, path.Name));
                
                if (path is DirectoryInfo)
                {
                    // With no pattern, the whole directory tree is copied into a folder of the
                    // same name and RecurseDirectory is not consulted.
                    if (string.IsNullOrWhiteSpace(item.Value))
                        FileSystem.CopyDirectory(path.FullName, Path.Combine(tempDirectory.FullName, path.Name));
                    else
                    {
                        // With a pattern, matching files are flattened into the package root, and
                        // RecurseDirectory decides whether subfolders are searched.
                        var searchOption = (item.Key.RecurseDirectory) ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly;
                        foreach (var file in Directory.EnumerateFiles(path.FullName, item.Value, searchOption))
                        {
                            var fullPathFile = new FileInfo(file);
                            File.Copy(fullPathFile.FullName, Path.Combine(tempDirectory.FullName, fullPathFile.Name));
                        }
                    }
                }
            }

            // Shows a modal Windows Forms dialog; if the user cancels, no user file is added and
            // collection continues.
            if (_software.UserFile.EnableUserFile)
            {
                OpenFileDialog openFileDialog = new()
                {
                    DefaultExt = _software.UserFile.FileBrowserExtension,
                    Filter = _software.UserFile.FileBrowserFilter
                };
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    var userfile = new FileInfo(openFileDialog.FileName);
                    File.Copy(userfile.FullName, Path.Combine(tempDirectory.FullName, userfile.Name));
                }
            }

            // Each additional path is copied by file name only, into the package root.
            foreach (var file in _software.AdditionalFiles)
            {
                File.Copy(file, Path.Combine(tempDirectory.FullName, Path.GetFileName(file)));
            }

            if (_software.Events != null)
            {
                // Numbering counts only written events, so skipped records leave no gap in
                // Event1.txt, Event2.txt, and so on.
                int eventId = 1;
                foreach (var eventRecord in _software.Events)
                {
                    if (eventRecord.Properties.Count > 0)   // Ignore the event description is empty (DateTime__AppName_.txt).
                    {
                        using StreamWriter writer = File.CreateText(Path.Combine(tempDirectory.FullName, $"Event{eventId++}.txt"));
                        var description = eventRecord.FormatDescription();
                        description = description.Replace("\n", Environment.NewLine); // Change notation from Unix notation to be compatible with Windows Notepad.
                        writer.Write(description);
                    }
                }
            }

            // The zip goes to its own random path beside the staging directory, with no .zip
            // extension; passing false keeps entries at the archive root without the staging
            // folder name.
            var zipFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            ZipFile.CreateFromDirectory(tempDirectory.FullName, zipFile, CompressionLevel.Optimal, false);
            return new FileInfo(zipFile);
        }
    }
}
