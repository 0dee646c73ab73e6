using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Cyrivik.ErrorCollection;

namespace ErrorCollectionExample
{
    /// <summary>Collects for every product whose files it finds; prints each zip's path and entries.</summary>
    internal static class Program
    {
        private static void Main()
        {
            var products = new SoftwareBase[]
            {
                new CyrivikRalmefenDeviceAgent100(), new CyrivikRalmefenInstaller(), new ForceTest100(),
                new CrystalControl300(), new ServiceUtility100(), new PumpLeakTest1082(), new CSSoftware250(),
                new CS2Software251(), new CS2Software260(), new LDTouchConsole(), new LorrobexBOSS50(),
                new NexygenPlus400(), new NexygenPlus410(), new NexygenPlus416(),
            };
            foreach (var software in products)
            {
                // The first entry is the system summary, always written; the product counts as found
                // when one of its own sources exists.
                try
                {
                    // GenerateData has to run first to fill FileSystemData; a false return skips
                    // the product, and Any stops at the first source found.
                    if (software.GenerateData() && software.FileSystemData.Skip(1).Any(Found))
                    {
                        var zip = new PackageCollection(software).Collect();
                        Console.WriteLine(software.Id + ": " + zip.FullName);
                        // The using closes the archive before the next product is collected.
                        using (var archive = ZipFile.OpenRead(zip.FullName))
                            foreach (var entry in archive.Entries)
                                Console.WriteLine("  " + entry.FullName);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(software.Id + " failed: " + e.Message);
                }
                // Runs after success and failure alike, since the catch doesn't rethrow.
                software.Dispose();
            }
        }

        /// <summary>
        /// A folder with a pattern such as "*.log" counts only when a file in that folder itself
        /// matches; otherwise the path must exist, as file or folder.
        /// </summary>
        private static bool Found(KeyValuePair<FileSystemData, string> item) =>
            item.Key.Path is DirectoryInfo folder && !string.IsNullOrWhiteSpace(item.Value)
                ? folder.Exists && folder.EnumerateFiles(item.Value).Any()
                : item.Key.Path.Exists;
    }
}
