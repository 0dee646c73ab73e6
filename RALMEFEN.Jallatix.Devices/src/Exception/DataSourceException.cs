/*
 * A CommunicationException whose Message is a get-only override, set by each constructor either
 * from the caller's text or from an EDataSourceException code. Unlike CommandException, an
 * unlisted code gets a generic text instead of throwing.
 */
using RALMEFEN.Jallatix.Devices.Enums;
using System;

namespace RALMEFEN.Jallatix.Devices.Exception
{
    public class DataSourceException : CommunicationException
    {
        /// <summary>
        /// Replaces the base message completely; with the parameterless constructor it stays null.
        /// </summary>
        public override string Message { get; }

        public DataSourceException()
        {

        }

        public DataSourceException(string message) : base(message)
        {
            Message = message;
        }

        public DataSourceException(string message, System.Exception innerException) : base(message, innerException)
        {
            Message = message;
        }

        /// <summary>
        /// Internal, so only this assembly can build the exception from a code.
        /// </summary>
        internal DataSourceException(EDataSourceException exception)
        {
            switch (exception)
            {
                case EDataSourceException.General:
                    Message = "DataSource Error";
                    break;
                case EDataSourceException.NoMeasurement:
                    Message = "Not a measuring module";
                    break;
                case EDataSourceException.Unavailable:
                    Message = "Specified datasource is not available";
                    break;
                case EDataSourceException.Mismatch:
                    Message = "DataSource mismatch.";
                    break;
                case EDataSourceException.Overload:
                    Message = "DataSource is overloaded";
                    break;
                case EDataSourceException.Busy:
                    Message = "DataSource is busy";
                    break;
                default:
                    // Taken by any value outside the six named cases.
                    Message = "Unknown datasource exception";
                    break;
            }
        }

    }
}
