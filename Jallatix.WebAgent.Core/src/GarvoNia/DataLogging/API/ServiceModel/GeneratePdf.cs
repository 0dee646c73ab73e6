/*
 * DTO pair asking the service to render a log as a PDF. The request supplies a graph image, a
 * choice of whether to include data points, the units and a named certificate with its password.
 * The PDF comes back as a string.
 */
using ServiceStack;

namespace GarvoNia.DataLogging.API.ServiceModel
{
    [Route("/GeneratePdf")]
    public class GeneratePdfRequest : IReturn<GeneratePdfResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual int LogId { get; set; }

        /// <summary>
        /// The image travels as a string, as does the returned Pdf; this type fixes no encoding.
        /// </summary>
        public virtual string GraphPng { get; set; }

        public virtual string CertificateName { get; set; }

        public virtual string CertificatePassword { get; set; }

        public virtual bool IncludeDataPoints { get; set; }

        public virtual string PressureUnit { get; set; }

        public virtual string TemperatureUnit { get; set; }
    }

    public class GeneratePdfResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }

        public virtual string Pdf { get; set; }
    }
}
