using System;
using System.Collections.Generic;
using RALMEFEN.Test.Common;

namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Sent the StartTest to indicate which, if any, data sources to enable
    /// </summary>
    [Serializable]
    public class MtmChooseDataSources {
        /// <summary>
        /// Selection is membership in this list. Descriptors are compared with Contains and Remove,
        /// so they rely on DataSourceDescriptor equality and not on reference identity.
        /// </summary>
        private List<DataSourceDescriptor> _ds = new List<DataSourceDescriptor>();
        public MtmChooseDataSources() { }
        /// <summary>
        /// Create with a list of descriptors.
        /// </summary>
        /// <param name="ds"></param>
        public MtmChooseDataSources(List<DataSourceDescriptor> ds) {
            // The descriptors are copied into the internal list, so later changes to the caller's
            // list do not change the selection. A null list throws ArgumentNullException.
            _ds.AddRange(ds);
        }
        /// <summary>
        /// The list of currently selected ADC's
        /// </summary>
        public List<DataSourceDescriptor> DataSources { get { return _ds; } }
        /// <summary>
        /// Extension enable
        /// </summary>
        public bool Extension { get { return IsSelected(new DataSourceDescriptor(EDataSource.Primary, StandardUnits.EQuantity.Extension)); }
            // Extension and Load are shortcuts for the Primary descriptor of each quantity. A new
            // descriptor is built on every access, which again depends on value equality.
            set {
                if (value) SetSelected(new DataSourceDescriptor(EDataSource.Primary, StandardUnits.EQuantity.Extension));
                else ClearSelected(new DataSourceDescriptor(EDataSource.Primary, StandardUnits.EQuantity.Extension));
            }}
        /// <summary>
        /// Load enable
        /// </summary>
        public bool Load {
            get { return IsSelected(new DataSourceDescriptor(EDataSource.Primary, StandardUnits.EQuantity.Load)); }
            set {
                if (value) SetSelected(new DataSourceDescriptor(EDataSource.Primary, StandardUnits.EQuantity.Load));
                else ClearSelected(new DataSourceDescriptor(EDataSource.Primary, StandardUnits.EQuantity.Load));
            }
        }
        /// <summary>
        /// Test if individually selected by a DataSourceDescriptor
        /// </summary>
        /// <param name="ds">the DataSource to test for</param>
        /// <returns></returns>
        public bool IsSelected(DataSourceDescriptor ds) {
            return _ds.Contains(ds);
        }
        /// <summary>
        /// Test if individually selected by a PrimaryDataSource type
        /// </summary>
        /// <param name="ds">The PrimaryDataSource enum</param>
        /// <returns>true if selected</returns>
        public bool IsSelected(EDataSource ds, StandardUnits.EQuantity quantity) {
            return IsSelected(new DataSourceDescriptor(ds, quantity));
        }
               
        public void SetSelected(DataSourceDescriptor ds) {
            // Selecting a descriptor that is already selected does nothing, so one ClearSelected
            // clears it.
            if (!_ds.Contains(ds)) _ds.Add(ds);
        }

        public void SetSelected(EDataSource ds, StandardUnits.EQuantity quantity) {
            SetSelected(new DataSourceDescriptor(ds, quantity));
        }

        public void ClearSelected(DataSourceDescriptor ds) {
            // Removes only the first matching entry. Clearing something that is not selected does
            // nothing.
            _ds.Remove(ds);
        }

        public void ClearSelected(EDataSource ds, StandardUnits.EQuantity quantity) {
            ClearSelected(new DataSourceDescriptor(ds, quantity));
        }

        public override string ToString() {
            // The output starts with the type name, followed by each selected descriptor separated
            // by spaces. An empty selection gives just the type name.
            string s = base.ToString();
            foreach (DataSourceDescriptor ds in _ds) {
                s = $"{s} {ds.ToString()}";
            }
            return s;
        }

    }
}
