/*
 * Immutable settings that tell PackageCollection whether to ask the user for a file, and which
 * default extension and filter its dialog uses.
 */
namespace Cyrivik.ErrorCollection
{
    public class UserFile
    {
        public UserFile(bool enableUserFile, string fileBrowserExtension, string fileBrowserFilter)
        {
            EnableUserFile = enableUserFile;
            FileBrowserExtension = fileBrowserExtension;
            FileBrowserFilter = fileBrowserFilter;
        }

        public bool EnableUserFile { get; }

        public string FileBrowserExtension { get; }

        public string FileBrowserFilter { get; }
    }
}
