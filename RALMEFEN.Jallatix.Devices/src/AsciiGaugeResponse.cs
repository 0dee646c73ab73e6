/*
 * Turns one ASCII gauge line into a reading: setting Response runs Parse, which matches the line
 * against a static pattern, scales its value by the static Unit factor and stores it in Readings
 * under this response's data source id. The pattern, Unit, BaseUnit and last good reading are
 * static, so all instances share whatever was set last. Rejected lines set Error, and lines that
 * throw while parsing repeat the last good reading.
 */
using NLog;
using RALMEFEN.Test.Common;
using StandardUnits;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TypedUnits;

namespace RALMEFEN.Jallatix.Devices
{
	public class AsciiGaugeResponse : StagedReadingPacket, IComparable<AsciiGaugeResponse>
	{
		/// <summary>
		/// Static, so the fallback written on a parse exception may come from another response.
		/// </summary>
		private static Amount _lastGoodReading;
		protected static Logger _logger = LogManager.GetCurrentClassLogger();
		private static Regex _regExpression;
		private static Unit _unit = TypedUnits.Unit.None;
		private static bool _strictDecimalPointEnabled;

        private string _response;
		private string _primaryDataSourceDescriptorId;
        internal static Unit BaseUnit { get; set; }

        internal static bool StrictDecimalPointEnabled { 
			get => _strictDecimalPointEnabled;
			set
			{
				_strictDecimalPointEnabled = value;
				OnDecimalPointEnabled();
			}
		}

        static AsciiGaugeResponse()
        {
			ResetReadings();				
			// Setting this builds _regExpression, which Parse needs before it can match anything.
			StrictDecimalPointEnabled = false;
		}

        internal static Unit Unit { 
			get => _unit; 
			set => SetUnit(value); 
		}

        private static void SetUnit(Unit value)
        {
            if(value != null)
			{
				_unit = value;
            }
        }

		internal string Response
		{
			get => _response;
			set
			{
				_response = value;
				OnResponseReceived();
			}
		}

		public bool HasError => Error != Enums.EResponseError.NoError;

        public Enums.EResponseError Error { get; internal set; }

        public bool IsTestData { get; private set; }

        internal AsciiGaugeResponse(string dataSourceIdentifier, bool isTestData = false, Enums.EResponseError error = Enums.EResponseError.NoError) 
			: base(dataSourceIdentifier, null)
		{
			_primaryDataSourceDescriptorId = dataSourceIdentifier;
			Error = error;
            IsTestData = isTestData;
		}

		protected void OnResponseReceived()
		{
			Parse(Response);
		}

		internal void Parse(string response)
		{			
			if(response == null) return;

			_logger.Trace("Parse: " + response);

			try
			{
				if (_regExpression.IsMatch(response))
				{
                    // Example: with Unit.Factor 10, a line whose parsed value is 1.5 stores 15 in
                    // BaseUnit.
                    _lastGoodReading = new Amount(Convert.ToSingle(
						new Amount(response.Trim(new char[]{ ' ','\r', '\n' })).Value * Unit.Factor), BaseUnit);
					Readings[_primaryDataSourceDescriptorId] = _lastGoodReading;
				}
				else
				{
					// Rejected lines leave Readings unchanged: text containing ERROR is a device
					// error, anything else counts as NAK.
					Error = response.Contains("ERROR") ? Enums.EResponseError.DeviceError : Enums.EResponseError.NAK;
				}
			}
			catch (System.Exception ex)
			{
				Readings[_primaryDataSourceDescriptorId] = _lastGoodReading;
				Error = Enums.EResponseError.ParsingError;
				_logger.Error(ex, "Parsing error");
			}
		}

		private static void OnDecimalPointEnabled()
		{
            if (_strictDecimalPointEnabled)
			{
				// Strict mode needs a point and a digit after it: "12.5 lbf" and ".5" match, while
				// "125 lbf" matches only the relaxed pattern below.
				_regExpression = new Regex(@"^\s*[-]?[0-9]*[.][0-9]+\s?[a-zA-Z]*[-]?[a-zA-Z]*\s*$");
				return;
			}
			
			_regExpression = new Regex(@"^\s*[-]?[0-9]*[.]?[0-9]+\s?[a-zA-Z]*[-]?[a-zA-Z]*\s*$");
		}

        internal static void ResetReadings()
        {
			_lastGoodReading = Amount.DefualtOne(Unit.None);
		}

        public int CompareTo(AsciiGaugeResponse other)
        {
			var diff = Readings[DataSourceDescriptor.PrimaryLoad.Name] - other.Readings[DataSourceDescriptor.PrimaryLoad.Name];
			// Rounds away from zero, so 0.2 gives 1, -0.2 gives -1 and only an exact 0 gives 0.
			return diff.Value > 0 ? (int)Math.Ceiling(diff.Value) : (int)Math.Floor(diff.Value);
        }

        public AsciiGaugeResponse CalculatedFirstReading()
        {
            // Response is set in the initializer, after construction, so Parse runs and fills the
            // copy's primary reading.
            var newGaugeResponse = new AsciiGaugeResponse(_primaryDataSourceDescriptorId, true) { Response = Response};
            newGaugeResponse.Readings.Add(MeasurementBase.TimeIdentifier, new Amount(0, StandardUnits.TimeUnits.MilliSecond));
			if(Readings.Count > 2)
			{
				// The third reading in enumeration order is copied, less 0.001 of its own unit.
				var nextReading = Readings.ElementAt(2);
                newGaugeResponse.Readings.Add(nextReading.Key, nextReading.Value - new Amount(0.001, nextReading.Value.Unit));
			}

			return newGaugeResponse;
		}
    }
}
