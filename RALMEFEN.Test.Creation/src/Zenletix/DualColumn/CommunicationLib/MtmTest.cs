/*
 * Abstract base for a test run on a device of type T; it holds the start stage and the start and
 * end times, and subclasses supply Start and Stop.
 */
using System;
using RALMEFEN.Test.Creation;
using TypedUnits;

namespace Zenletix.DualColumn.CommunicationLib
{


    [Serializable]
    public abstract class MtmTest<T> : IDisposable { 
        private bool disposed = false;

        public abstract MtmStatus Start();
        public abstract MtmStatus Stop();

        public MtmTest() : this (startStage: null) {  }

        public MtmTest(MtmStage startStage) {
            StartStage = startStage;
            StartTime = EndTime = null;
        }

        ~MtmTest() {
            Dispose(false);
        }

        public MtmStage StartStage { get; set; }
        public virtual Amount StartTime { get; set; }
        public virtual Amount EndTime { get; set; }

        /// <summary>
        /// A non-null stage replaces StartStage; the result is true only when a start stage is set,
        /// so passing null keeps an earlier one.
        /// </summary>
        public virtual bool Configure(T device, MtmStage stage = null) {
            if (stage != null) {
                StartStage = stage;
            }
            return (StartStage != null);
        }

        protected virtual void Dispose(bool disposing) {
            // This flag makes a second Dispose call return at once.
            if (disposed) {
                return;
            }

            disposed = true;


        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
