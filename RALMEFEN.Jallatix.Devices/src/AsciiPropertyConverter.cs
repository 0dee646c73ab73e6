/*
 * Maps exportable properties to ASCII commands: each get or set builds a command through the
 * shared command builder and runs it, and for reads the reply data is converted to the requested
 * type.
 */
using RALMEFEN.Jallatix.Devices.Attribute;
using RALMEFEN.Jallatix.Devices.Common;
using RALMEFEN.Jallatix.Devices.Enums;
using RALMEFEN.Jallatix.Devices.Exception;
using RALMEFEN.Jallatix.Devices.Helpers;
using RALMEFEN.Jallatix.Devices.Interfaces;
using RALMEFEN.Devices;
using System;
using System.Globalization;


namespace RALMEFEN.Jallatix.Devices
{
	public class AsciiPropertyConverter<T> : PropertyConverter<T, ETcmAsciiCommand>
	{
		protected override ETcmAsciiCommand GetCommand(ExportableProperty exportableProperty)
		{
			// Requires a TCMExportableProperty; any other type leaves the cast null and the member
			// access throws.
			return (ETcmAsciiCommand)(exportableProperty as TCMExportableProperty).AsciiCommand;
		}

		public override TResult GetPropertyValue<TResult>(ETcmAsciiCommand command, object optionalParam, params object[] data)
		{
			var commandToExecute = _commandBuilder.Build(command, EAccess.Get, data,optionalParam);
			if (commandToExecute != null)
			{
				var response = _commandBuilder.Execute(commandToExecute);
				// A null or empty reply gives default(TResult); otherwise the data is converted
				// with invariant culture, so "12.5" becomes 12.5f in any locale.
				return (TResult)Convert.ChangeType(string.IsNullOrEmpty(response.Data?.ToString()) ? default(TResult) : response.Data, typeof(TResult), CultureInfo.InvariantCulture);
			}
			else
			{ 
				throw new CommandException(ECommandException.Unknown);
			}
		}

		public override bool SetPropertyValue(ETcmAsciiCommand command, object optionalParam, params object[] data)
		{
			var commandToExecute = _commandBuilder.Build(command, EAccess.Set, data, optionalParam);
			if (commandToExecute != null)
			{
				_commandBuilder.Execute(commandToExecute, true);
				// True means only that a command was built and run; the reply is not checked.
				return true;
			}
			else
			{
				throw new CommandException(ECommandException.Unknown);
			}
		}

		public AsciiPropertyConverter(IDataSourceConfiguration configuration, IMeasuringDevice measuringSource, ICommandBuilder commandBuilder) : base(configuration, measuringSource, commandBuilder)
		{
		}
	}
}
