/*
 * Enumerations naming Microsoft Office major versions and Office applications by fixed integer
 * values.
 */
using Microsoft.Win32;

namespace Cyrivik.ErrorCollection
{
    internal enum MSOfficeVersion
    {
        Version95 = 7,
        Version97 = 8,
        Version2000 = 9,
        Version2002 = 10,
        Version2003 = 11,
        Version2007 = 12,
        /// <summary>
        /// No member has the value 13, so Version2010 follows Version2007 with a gap.
        /// </summary>
        Version2010 = 14,
        Version2013 = 15,
        Version2016 = 16,
        Version2019 = 17
    }

    internal enum MSOfficeApp
    {
        Access_Application = 0,
        Excel_Application = 1,
        Outlook_Application = 2,
        PowerPoint_Application = 3,
        Word_Application = 4,
        FrontPage_Application = 5
    }
}
