namespace Cyrivik.ErrorCollection
{
    using System.IO;

    /// <summary>
    /// Used to represent data needed for calls to GenerateData().
    /// </summary>
    public class FileSystemData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemData" /> class.
        /// </summary>
        /// <param name="path">Path to either a file, or a folder, of which to grab the underlying information.</param>
        /// <param name="recurseDirectory">
        /// Only used if the path is a folder. If recurseDirectory is true, will include subfolders
        /// when grabbing all files within the directory (including the top-level directory).
        /// </param>
        public FileSystemData(FileSystemInfo path, bool recurseDirectory)
        {
            // Path may be either a FileInfo or a DirectoryInfo; RecurseDirectory only applies to
            // directories.
            Path = path;
            RecurseDirectory = recurseDirectory;
        }

        /// <summary>
        /// Gets the FileSystemInfo that represents the path to this file/directory separately from the name
        /// </summary>
        public FileSystemInfo Path { get; }

        /// <summary>
        /// Gets whether subfolders of a directory are included
        /// </summary>
        public bool RecurseDirectory { get; }
    }
}
