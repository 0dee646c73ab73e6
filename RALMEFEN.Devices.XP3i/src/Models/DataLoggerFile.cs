/*
 * Plain data holders: a list of files or one file's data, each with an error message, plus a class
 * holding one data string.
 */
using System.Collections.Generic;

namespace RALMEFEN.Devices.XP3i.Models;

public class DataLoggerFile
{
    public List<string> Files { get; set; }

    public string ErrorMessage { get; set; }
}

public class SingleDataLoggerFile
{
    public string FileData { get; set; }

    public string ErrorMessage { get; set; }
}

public class CsvDataLoggerFileFormatter
{
    public string Data { get; set; }
}
