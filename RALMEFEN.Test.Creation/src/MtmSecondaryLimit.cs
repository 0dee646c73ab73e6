/*
 * Secondary stopping limit on one data source, with a follow-on stage in Next. Validate appends
 * codes to a list the caller supplies instead of returning its own.
 */
using System;
using TypedUnits;
using RALMEFEN.Test.Common;

namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Defines a limit stop test at a point that is triggered by some other limit.
    /// </summary>
    [Serializable]
    public class MtmSecondaryLimit
    {
        /// <summary>
        /// Defaults to the primary extension source, increasing direction and no limit, so a
        /// default instance fails validation.
        /// </summary>
        public MtmSecondaryLimit() {
            DataSource = DataSourceDescriptor.PrimaryExtension;
            Limit = null;
            Next = null;
            Decreasing = false;
        }
        public MtmSecondaryLimit(DataSourceDescriptor ds, MtmParameter limit, bool decreasing = false) {
            DataSource = ds;
            Limit = limit;
            Next = null;
            Decreasing = decreasing;
        }
        public DataSourceDescriptor DataSource { get; set; }
        /// <summary>
        /// must be defined
        /// </summary>
        public MtmParameter Limit { get; set; }
        public bool Decreasing { get; set; }
        public MtmStage Next { get; set; }
        public void Validate(ValidationList list) {
            if (Limit == null) {
                list.Add(EStageValidation.InvalidSecondaryLimit);
                // Returning early keeps ValidateLimit from also adding InvalidLimit for the same
                // missing limit.
                return;
            }
            EStageValidation validation = Limit.Validate();
            if (validation != EStageValidation.StageOK) {
                list.Add(validation);
            }
            // Runs Limit.Validate again internally, then checks the limit's units against
            // DataSource; Decreasing and Next are not validated.
            MtmDriveLimit.ValidateLimit(Limit, DataSource, list, EStageValidation.InvalidLimit);
        }
        public override string ToString() { return $"{base.ToString()}: DataSource={DataSource}, Limit={MtmStage.ToStringOrNull(Limit)}, Decreasing={Decreasing}, Next={MtmStage.ToStringOrNullType(Next)}"; }
    }
}
