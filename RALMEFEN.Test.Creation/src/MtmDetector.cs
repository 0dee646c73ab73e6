/*
 * Abstract base for test detectors. Each detector starts enabled. The default Validate returns an
 * empty ValidationList, which subclasses get from base.Validate() and add their own result codes
 * to.
 */
using StandardUnits;
using RALMEFEN.Test.Common;
using System;

namespace RALMEFEN.Test.Creation
{

    [Serializable]
    public abstract class MtmDetector
    {
        public MtmDetector()
        {
            IsEnabled = true;
        }

        public virtual ValidationList Validate()
        {
            return new ValidationList();
        }


        public MtmStage Next { get; set; }
        public bool IsEnabled { get; set; }
        public object ItemData { get; set; }//used by the test to store additional info
        public bool AutoDetectionEnabled { get; set; }
    }
}
