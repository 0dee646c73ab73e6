/*
 * A DF test that carries a collection mode, defaulting to Burst. Start pushes that mode into the
 * measuring device's force measurement just before the base Start runs. Clone uses the private
 * parameterless constructor, which does not create a TestProcessor, and then copies state with
 * CopyFrom.
 */
using System.Collections.Concurrent;
using NLog;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using RALMEFEN.Test.Common;
using RALMEFEN.Test.Creation;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
    public class Df3Test : DfTestBase
    {
        public override MtmStatus Start()
        {
            // Skipped when there is no measuring device; the cast assumes its Measurement
            // implements IForceMeasurement.
            if (_measuringDevice != null)
            {
                ((IForceMeasurement)(_measuringDevice.Measurement)).CollectionMode = CollectionMode;
            }
            
            return base.Start();
        }

        /// <summary>
        /// Used only by Clone.
        /// </summary>
        private Df3Test()
        {
        }

        public Df3Test(DataSourceDescriptor[] dataSources) : base(dataSources)
        {
            TestProcessor = new DfTestProcessor(this);
        }

        public override object Clone()
        {
            var test = new Df3Test();
            test.CopyFrom(this);
            return test;
        }
        public ECollectionMode CollectionMode { get; set; } = ECollectionMode.Burst;
    }
}
