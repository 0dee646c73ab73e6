/*
 * Serializable test conditions, each an enabled flag and an Amount value; the stop condition adds
 * what triggers the stop. Clone copies Value through Amount.Clone, and a null Value stays null.
 */
using System;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices.Test
{
    [Serializable]
    public class TestCondition : ICloneable
    {
        public bool Enabled { get; set; }
        public Amount Value { get; set; }

        public virtual object Clone() => new TestCondition()
        {
            Enabled = this.Enabled,
            Value = this.Value?.Clone() as Amount
        };
    }

    [Serializable]
    public class TestStopCondition : TestCondition
    {
        public enum ECondition
        {
            None = 0,
            DataSource = 3,
            Break = 4,
            LoadAverage = 5,
            ExternalTrigger = 6
        }

        public ECondition StopOn { get; set; }
        
        /// <summary>
        /// Overridden so the copy keeps StopOn and comes back as a TestStopCondition rather than
        /// the base type.
        /// </summary>
        public override object Clone() => new TestStopCondition()
        {
            Enabled = this.Enabled,
            StopOn = this.StopOn,
            Value=this.Value?.Clone() as Amount
        };
    }
}
