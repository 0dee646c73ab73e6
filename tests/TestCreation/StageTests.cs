using RALMEFEN.Test.Common;
using RALMEFEN.Test.Creation;
using StandardUnits;
using TypedUnits;
using Xunit;

namespace Jallatix.Tests.TestCreation
{
    public class StageTests
    {
        /// <summary>
        /// A hold on the primary load, with a load limit and a duration.
        /// </summary>
        private static MtmStageMachineHold Hold(string limit, string duration) =>
            new MtmStageMachineHold(DataSourceDescriptor.PrimaryLoad, new MtmLoadParameter(limit), new MtmTimeParameter(duration));

        [Fact]
        public void HoldStageValidatesItsParameters()
        {
            Assert.Empty(Hold("1.5 kN", "250 ms").Validate());
            // A negative duration is the only fault reported.
            Assert.Equal(new[] { EStageValidation.InvalidDuration }, Hold("500 N", "-0.5 s").Validate());

            // A length limit on the load source is refused by the drive-limit unit check.
            var stage = new MtmStageMachineHold(DataSourceDescriptor.PrimaryLoad, new MtmExtensionParameter("5 mm"), new MtmTimeParameter("1 s"));
            Assert.Equal(new[] { EStageValidation.InvalidLimit }, stage.Validate());
        }

        [Fact]
        public void ParametersConvertToProtocolUnitsAndRefuseOtherDimensions()
        {
            // 60 mm/min is 1 mm/s, 1.5 kN is 1500 N, 0.25 s is 250 ms and 2 cm is 20 mm.
            Assert.Equal(1f, new MtmSpeedParameter("60 mm/min").ProtocolValue, 4);
            Assert.Equal(1500f, new MtmLoadParameter("1.5 kN").ProtocolValue, 3);
            Assert.Equal(250f, new MtmTimeParameter("0.25 s").ProtocolValue, 3);
            Assert.Equal(20f, new MtmExtensionParameter("2 cm").ProtocolValue, 4);

            Assert.Throws<InvalidParameterException>(() => new MtmSpeedParameter("5 N"));
            // The Value setter takes an amount of the wrong dimension; Validate reports it instead
            // of throwing.
            var load = new MtmLoadParameter("5 N") { Value = new Amount(5, TimeUnits.Second) };
            Assert.Equal(EStageValidation.UnexpectedParameterValue, load.Validate());
            Assert.Throws<InvalidParameterException>(() => new MtmUnitlessParameter(new Amount(1, LengthUnits.MilliMeter)));
            // The unitless parameter accepts Unit.None and refuses a length.
            Assert.Equal(EStageValidation.StageOK, new MtmUnitlessParameter(new Amount(1, Unit.None)).Validate());
        }

        [Fact]
        public void StagesCloneThroughSerialization()
        {
            var hold = Hold("1.5 kN", "2 s");
            hold.SecondaryLimits.Add(new MtmSecondaryLimit(DataSourceDescriptor.PrimaryExtension, new MtmExtensionParameter("10 mm")));
            // A serialize and deserialize round trip gives a separate object that Compare finds
            // equal to the original.
            var copy = (MtmStageMachineHold)MtmStage.Deserialize(MtmStage.Serialize(hold));
            Assert.NotSame(hold, copy);
            Assert.True(copy.Compare(hold));
            Assert.Equal(hold.Limit, copy.Limit);
            Assert.Equal(DataSourceDescriptor.PrimaryLoad, copy.DataSource);
            // Compare takes the duration into account.
            copy.Duration = new MtmTimeParameter("3 s");
            Assert.False(copy.Compare(hold));

            var zero = new MtmStageInitializeZero(new MtmZeroDataSources(new[] { DataSourceDescriptor.PrimaryLoad }));
            var zeroCopy = (MtmStageInitializeZero)MtmStage.Deserialize(MtmStage.Serialize(zero));
            // A source given without an explicit zero choice comes back as EZero.All.
            Assert.Equal(EZero.All, zeroCopy.DataSources[DataSourceDescriptor.PrimaryLoad]);
        }
    }
}
