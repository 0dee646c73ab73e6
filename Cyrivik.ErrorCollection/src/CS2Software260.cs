using System;

namespace Cyrivik.ErrorCollection
{
    using System.Diagnostics.Eventing.Reader;
    using Microsoft.Win32;

    /// <summary>
    /// Settings of the CS2 Software 2.6 Instrument Software
    /// </summary>
    public class CS2Software260 : CS2Software251
    {

        /// <summary>
        /// A separate export name keeps the 2.6 registry export apart from the 2.5.1 one.
        /// </summary>
        protected override string ExportName
        {
            get { return "CSX260"; }
        }

        /// <summary>
        /// From 2.6 on, CSCon.log in the temp folder is collected whenever it exists.
        /// </summary>
        protected override string ConsoleLogName { get { return "CSCon.log"; } }

        /// <summary>
        /// Version number of the CS2 Software 2.6 Instrument Software
        /// </summary>
        public override Version Version
        {
            get { return new Version(2, 6, 0); }
        }
    }
}
