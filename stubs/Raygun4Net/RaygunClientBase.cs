// Stand-in for the Mindscape.Raygun4Net package (not served here): an error report is written to the log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace Mindscape.Raygun4Net
{
    public abstract class RaygunClientBase
    {
        private static readonly Logger Logger = LogManager.GetLogger("Raygun");

        public string ApplicationVersion { get; set; }

        [Obsolete("Use UserInfo instead")]
        public string User { get; set; }

        /// <summary>
        /// The API key is ignored, and reports are only logged, never sent to Raygun.
        /// </summary>
        protected RaygunClientBase(string apiKey) { }

        public Task SendInBackground(Exception exception, IList<string> tags = null, IDictionary userCustomData = null)
        {
#pragma warning disable CS0618
            var user = User;
#pragma warning restore CS0618
            var data = userCustomData?.Cast<DictionaryEntry>().Select(e => $"{e.Key}={e.Value}");
            return Task.Run(() => Logger.Error(exception, "Error report: version {0}, user {1}, tags [{2}], custom data [{3}]",
                ApplicationVersion, user, tags == null ? "" : string.Join(", ", tags), data == null ? "" : string.Join(", ", data)));
        }
    }
}
