/*
 * Turns a flashing tool's text output into overall progress and error events. Track reads standard
 * output until it ends. While writing, it maps each percentage line into the first half of the
 * given range; once a line starts with "Verify", it maps into the second half. It reports through
 * Progress, which raises PercentageProgressed only when the value changes. TrackError forwards
 * each non-empty error line. Both events are declared as plain EventHandler, so handlers cast the
 * args to PercentageEventArgs or ErrorEventArgs.
 */
using System;

namespace RALMEFEN.GarvoNia.FileSystemDevices
{
    public class FirmwareUpgradeStatusMonitor
    {
        public event EventHandler PercentageProgressed;

        public event EventHandler ErrorOutput;

        public class PercentageEventArgs : EventArgs
        {
            public bool Complete { get; set; }

            public int Percentage { get; set; }

            public string StatusText { get; set; }
        }

        public class ErrorEventArgs : EventArgs
        {
            public string ErrorLine { get; set; }
        }

        public int PercentageComplete { get; private set; } = 0;

        public void Progress(int percentage, string status = "")
        {
            // A repeated percentage raises nothing, even with different status text; Complete is
            // true only at exactly 100.
            if (percentage != PercentageComplete)
            {
                PercentageComplete = percentage;
                PercentageProgressed?.Invoke(this, new PercentageEventArgs { Complete = PercentageComplete == 100, Percentage = PercentageComplete, StatusText = status });
            }
        }

        /// <summary>
        /// Example: task 33 with start 15 and end 57 gives a range of 42; 33% of 42 is 13.86,
        /// floored to 13, so the result is 28.
        /// </summary>
        private int CalculatePercentage(int taskPercentage, int startPercentage, int endPercentage)
        {
            var range = endPercentage - startPercentage;
            var percentage = (taskPercentage / 100.0) * range;
            return startPercentage + (int) Math.Floor(percentage);
        }

        public void Track(System.IO.StreamReader reader, int startPercentage, int endPercentage)
        {
            Progress(startPercentage, "Writing firmware");

            var verifying = false;
            // E.g. 15 and 100 give 57.5, floored to 57, so writing covers 15 to 57 and verifying
            // covers 57 to 100.
            var verificationStart = (int)Math.Floor((startPercentage + endPercentage) / 2.0);

            // A line such as "[====    ] 42% done" matches and captures 42.
            string pattern = @"\[=*\ *\] (\d*)%.*";
            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                if (string.IsNullOrEmpty(line))
                    continue;

                var percentage = System.Text.RegularExpressions.Regex.Match(line, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (percentage.Success)
                {
                    var taskPercentage = int.Parse(percentage.Groups[1].Value);
                    var newPercentage = CalculatePercentage(taskPercentage, verifying ? verificationStart : startPercentage, verifying ? endPercentage : verificationStart);
                    Progress(newPercentage, verifying ? "Verifying write" : "Writing firmware");
                }
                else if (line.StartsWith("Verify"))
                {
                    verifying = true;
                }
            }
        }

        public void TrackError(System.IO.StreamReader standardError)
        {
            while (!standardError.EndOfStream)
            {
                var line = standardError.ReadLine();
                if (string.IsNullOrEmpty(line))
                    continue;

                ErrorOutput?.Invoke(this, new ErrorEventArgs { ErrorLine = line });
            }
        }
    }
}
