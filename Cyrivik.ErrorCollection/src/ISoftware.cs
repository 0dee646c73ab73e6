/*
 * Describes one software product whose diagnostics get packaged: its identity, its event records,
 * the files and directories to copy, extra files and an optional user-chosen file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace Cyrivik.ErrorCollection
{
    public interface ISoftware
    {
        bool GenerateData();
        List<EventRecord>? Events { get; }
        /// <summary>
        /// Each key is a file or directory; the value is a search pattern, and an empty or
        /// whitespace pattern copies a whole directory.
        /// </summary>
        Dictionary<FileSystemData, string> FileSystemData { get; }
        string Id { get; }
        string Name { get; }
        UserFile UserFile { get; set; }
        List<string> AdditionalFiles { get; }
        Version Version { get; }
    }
}
