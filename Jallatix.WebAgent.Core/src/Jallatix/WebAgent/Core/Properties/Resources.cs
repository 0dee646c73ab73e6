using System.Drawing;
using System.IO;
using System.Reflection;

namespace Jallatix.WebAgent.Core.Properties
{
    /// <summary>
    /// The pages and the image the agent serves, embedded beside this file.
    /// </summary>
    internal static class Resources
    {
        internal static string SignIn => ReadText("SignIn.html");

        internal static string SignOut => ReadText("SignOut.html");

        internal static string ErrorPage => ReadText("ErrorPage.html");

        // A blank placeholder image.
        internal static Bitmap CyrivikRALMEFEN => new Bitmap(Open("CyrivikRALMEFEN.png"));

        private static Stream Open(string name) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Resources).Namespace + "." + name);

        private static string ReadText(string name)
        {
            using (var reader = new StreamReader(Open(name)))
                return reader.ReadToEnd();
        }
    }
}
