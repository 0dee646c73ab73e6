/*
 * Supplies the names, event filter and folder settings that CS2LDSoftwareBase reads for one
 * console product. Each member returns a constant or a value built from Manufacturer and Product,
 * so the class keeps no state of its own.
 */
namespace Cyrivik.ErrorCollection
{
    public class LDTouchConsole : CS2LDSoftwareBase
    {
        protected override string Manufacturer
        {
            get
            {
                return "CYRIVIK, Inc";
            }
        }

        protected override string Product
        {
            get
            {
                return "Zenletix Instruments LD Software";
            }
        }

        protected override string[] EventFilter
        {
            get
            {
                return new string[] { "LDTouchCon", "CSx" };
            }
        }

        protected override string LogFolder
        {
            get
            {
                // Relative path CYRIVIK, Inc\Zenletix Instruments LD Software\Logs, so changing
                // Manufacturer or Product moves it.
                return System.IO.Path.Combine(this.Manufacturer, this.Product, "Logs");
            }
        }

        protected override string RegFolder
        {
            get
            {
                // The registry folder is Manufacturer\LDTouchConsole. It moves when Manufacturer
                // changes but not when Product changes.
                return System.IO.Path.Combine(this.Manufacturer, "LDTouchConsole");
            }
        }

        protected override string ExportName
        {
            get { return "LDTouchConsole"; }
        }

        protected override string AppKey
        {
            get { return "{9C5C934C-7E3D-49A9-ADEC-CBEB3EDFADE8}"; }
        }

        protected override string ConsoleLogName { get { return "LDCon_LDSoftware.log"; } }

        public override System.Version Version
        {
            // A constant 1.0.0, built fresh on each read; nothing here inspects installed files.
            get { return new System.Version(1, 0, 0); }
        }

        public override string Name
        {
            get
            {
                // Name returns Product, so the display name and the middle part of LogFolder
                // always match.
                return this.Product;

            }
        }
    }
}
