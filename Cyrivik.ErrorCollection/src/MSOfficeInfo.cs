/*
 * Builds a text report of which applications named in MSOfficeApp are installed, with their
 * registered versions and file versions, and writes it to a TextWriter. GetSummary is the entry
 * point and fills a StringBuilder through ListAllOfficeVersions. For each enum name, that method
 * asks GetComponentPath for an executable path from the App Paths registry keys, and asks
 * GetVersionsString for the version from the ProgID's CurVer key. Enum names serve as ProgIDs once
 * underscores become dots, so Word_Application is looked up as Word.Application.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;

namespace Cyrivik.ErrorCollection
{
    public static class MSOfficeInfo
    {
        /// <summary>
        /// Every report line passes through here, so each entry ends with the platform newline.
        /// </summary>
        private static void AppendText(StringBuilder sb, string text)
        {
            sb.Append(text);
            sb.AppendLine();
        }


        private static void ListAllOfficeVersions(StringBuilder sb)
        {
            string strComponentpath = null;
            string[] MyComponents;
            MyComponents = Enum.GetNames(typeof(MSOfficeApp));
            foreach (string str in MyComponents)
            {
                // A null path becomes the text "Not Found Err.". This keeps ToUpper and
                // File.Exists below from ever receiving null.
                if (GetComponentPath(sb, (MSOfficeApp)Enum.Parse(typeof(MSOfficeApp), str), true) != null)
                {
                    strComponentpath = GetComponentPath(sb, (MSOfficeApp)Enum.Parse(typeof(MSOfficeApp), str), true);
                }
                else
                {
                    strComponentpath = "Not Found Err.";
                }
                // Retrieve the version information for application.
                if (File.Exists(strComponentpath.ToUpper()))
                {
                    System.Diagnostics.FileVersionInfo MyFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(strComponentpath.ToUpper());

                    AppendText(sb, str + "\t" + GetVersionsString((MSOfficeApp)Enum.Parse(typeof(MSOfficeApp), str)));
                    AppendText(sb, "App Path Full = " + strComponentpath.ToUpper());
                    AppendText(sb, "App Exists: " + MyFileVersionInfo.ToString());
                }
                else
                {
                    AppendText(sb, str + "\t" + GetVersionsString((MSOfficeApp)Enum.Parse(typeof(MSOfficeApp), str)));
                }
                // The literal \n characters plus AppendLine surround the separator with blank
                // lines.
                AppendText(sb, "\n=================\n");
            }
        }

        /// <summary>
        /// Writes the same report as one pass of ListAllOfficeVersions, but for a single
        /// application. It first writes the result of a lookup without the full path and leaves out
        /// the name before the tab.
        /// </summary>
        private static void ListSpecificOfficeVersion(StringBuilder sb, MSOfficeApp MsApplication)
        {
            string strComponentpath = null;
            AppendText(sb, GetComponentPath(sb, (MsApplication), false));
            if (GetComponentPath(sb, (MsApplication), true) != null)
            {
                strComponentpath = GetComponentPath(sb, (MsApplication), true);
            }
            else
            {
                strComponentpath = "Not Found Err.";
            }

            if (File.Exists(strComponentpath.ToUpper()))
            {

                System.Diagnostics.FileVersionInfo MyFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(strComponentpath.ToUpper());

                AppendText(sb, "\t" + GetVersionsString((MsApplication)));
                AppendText(sb, "App Path Full = " + strComponentpath.ToUpper());
                AppendText(sb, "App Exists: " + MyFileVersionInfo.ToString());

            }
            else
            {
                AppendText(sb, "\t" + GetVersionsString((MsApplication)));

            }
            AppendText(sb, "\n=================\n");

        }


        /// <summary>
        /// Reads the same CurVer value as GetVersionsString and writes it to the report, then
        /// returns its trailing number. For example, "Excel.Application.16" minus
        /// "Excel.Application" and the dots leaves 16. A missing key gives 0. A remainder that is
        /// not a number makes Convert.ToInt32 throw.
        /// </summary>
        private static int GetVersionsID(StringBuilder sb, MSOfficeApp app)
        {
            string progId = Enum.GetName(typeof(MSOfficeApp), app);
            progId = progId.Replace("_", ".");
            RegistryKey RK = null;

            RK = Registry.LocalMachine.OpenSubKey("Software\\Classes\\" + progId + "\\CurVer", false);
            if (RK == null)
            {
                return 0;
            }
            else
            {
                string CurVers = Convert.ToString(RK.GetValue("", null, RegistryValueOptions.None));
                AppendText(sb, CurVers);
                RK.Close();
                CurVers = CurVers.Replace(progId, "");
                CurVers = CurVers.Replace(".", "");
                return Convert.ToInt32(CurVers);
            }

        }

        /// <summary>
        /// Traced example: CurVer "Word.Application.16" loses "Word.Application" to leave ".16",
        /// then its dots to leave "16". The result is the MSOfficeVersion name for 16. If the
        /// CurVer key is absent, the method returns "No version detected.".
        /// </summary>
        private static string GetVersionsString(MSOfficeApp app)
        {
            string progId = Enum.GetName(typeof(MSOfficeApp), app);
            progId = progId.Replace("_", ".");
            RegistryKey RK = null;

            RK = Registry.LocalMachine.OpenSubKey("Software\\Classes\\" + progId + "\\CurVer", false);
            if (RK == null)
            {
                return "No version detected.";
            }
            else
            {
                string CurVers = Convert.ToString(RK.GetValue("", null, RegistryValueOptions.None));
                RK.Close();
                CurVers = CurVers.Replace(progId, "");
                CurVers = CurVers.Replace(".", "");
                // A number no MSOfficeVersion member has, or a remainder that is no number, gives
                // null, so the report line then ends after the tab.
                return int.TryParse(CurVers, out var version) ? Enum.GetName(typeof(MSOfficeVersion), version) : null;
            }
        }

        /// <summary>
        /// Checks the current user's App Paths key first, using its default value. Only if that
        /// yields nothing does it check the machine key's "Path" value. Any exception in either
        /// lookup, such as a missing value, is swallowed. Null is returned when neither hive yields
        /// a path.
        /// </summary>
        private static string GetComponentPath(StringBuilder sb, MSOfficeApp _component, bool blnFullPath = false)
        {
            string componentPath = null;
            string exefilename = null;
            switch (_component)
            {
                case MSOfficeApp.Word_Application:
                    exefilename = "winword.exe";
                    break;
                case MSOfficeApp.Excel_Application:
                    exefilename = "excel.exe";
                    break;
                case MSOfficeApp.PowerPoint_Application:
                    exefilename = "powerpnt.exe";
                    break;
                case MSOfficeApp.Outlook_Application:
                    exefilename = "outlook.exe";
                    break;
                case MSOfficeApp.Access_Application:
                    exefilename = "MSACCESS.exe";
                    break;
                case MSOfficeApp.FrontPage_Application:
                    exefilename = "FrontPg.exe";
                    break;
            }
            // Every MSOfficeApp value needs a case above. Otherwise exefilename is still null
            // here, and ToUpper throws outside the try blocks.
            exefilename = exefilename.ToUpper();

            RegistryKey RCUser = Registry.CurrentUser;

            try
            {
                RCUser = RCUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + exefilename, false);
                if (RCUser != null)
                {
                    componentPath = RCUser.GetValue(string.Empty).ToString();
                    if (blnFullPath)
                        componentPath = componentPath + exefilename;
                }
            }
            catch
            {
            }

            RegistryKey RCMachine = Registry.LocalMachine;
            if (string.IsNullOrEmpty(componentPath))
            {
                try
                {
                    RCMachine = RCMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + exefilename, false);
                    if (RCMachine != null)
                    {
                        componentPath = RCMachine.GetValue("Path").ToString();
                        if (blnFullPath)
                            componentPath = componentPath + exefilename;
                    }
                }
                catch
                {
                }
            }
            if (RCMachine != null)
                RCMachine.Close();

            return componentPath;
        }

        /// <summary>
        /// The whole report is built in memory and written with one WriteLine, so nothing reaches
        /// the writer if a lookup throws partway through.
        /// </summary>
        public static void GetSummary(TextWriter writer)
        {
            StringBuilder sb = new StringBuilder();
            AppendText(sb, "MICROSOFT OFFICE INFORMATION");
            AppendText(sb, "----------------------------");

            ListAllOfficeVersions(sb);

            writer.WriteLine(sb.ToString());
        }
    }
}
