/*
 * Static facade that writes each exception to the NLog logger and also sends it to Raygun in the
 * background. The static constructor builds one shared RaygunClient from the RAYGUN_API_KEY app
 * setting and the entry assembly version. It also fixes a tag list holding the target environment
 * as it is at that moment. SetAffectedUser and both ReportError overloads act on that shared
 * client, so a user set earlier is not carried over when ReloadEnvironmentApiKey swaps in a new
 * client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Mindscape.Raygun4Net.AspNetCore;
using NLog;

namespace Jallatix.WebAgent.Core
{
    /// <summary>
    /// This class serves as a wrapper around an error 'reporting' service
    /// </summary>
    public class ErrorReporter
    {
        private static readonly Logger Logger;

        private static RaygunClient _raygunClient;
        /// <summary>
        /// Built once in the static constructor and never changed afterwards, so every report
        /// carries the environment that was current when the type was first used, even after a
        /// reload.
        /// </summary>
        private static readonly List<string> _tags;

        static ErrorReporter()
        {
            Logger = LogManager.GetCurrentClassLogger();

            var apiKey = System.Configuration.ConfigurationManager.AppSettings["RAYGUN_API_KEY"];
            // Null when there is no entry assembly or it has no version; the client then gets a
            // null ApplicationVersion.
            var appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
            Logger.Info($"Init raygun error reporter - application version |{appVersion}| - environment |{ApiController.TargetEnvironment}|");

            _raygunClient = new RaygunClient(apiKey)
            {
                ApplicationVersion = appVersion
            };

            _tags = new List<string> { ApiController.TargetEnvironment.ToString() };
        }

        /// <summary>
        /// Rebuilds the client from the same app setting; the environment argument appears only in
        /// the log line and changes neither the key nor the tags.
        /// </summary>
        public static void ReloadEnvironmentApiKey(Objects.Request.EnvironmentType environment)
        {
            var apiKey = System.Configuration.ConfigurationManager.AppSettings["RAYGUN_API_KEY"];
            var appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
            Logger.Info($"RELOAD - Init raygun error reporter - application version |{appVersion}| - environment |{environment}|");

            _raygunClient = new RaygunClient(apiKey)
            {
                ApplicationVersion = appVersion
            };
        }

        public static void SetAffectedUser(string username)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            _raygunClient.User = username;
#pragma warning restore CS0618 // Type or member is obsolete
        }

        public static void ReportError(Exception e)
        {
            Logger.Error(e);
            // The local log is written before the background send starts, so it holds the
            // exception whatever happens to the send.
            _raygunClient.SendInBackground(e, _tags);
        }

        public static void ReportError(Exception e, IDictionary customData)
        {
            Logger.Error(e);
            // customData goes only to Raygun; the local log gets just the exception.
            _raygunClient.SendInBackground(e, _tags, customData);
        }
    }
}
