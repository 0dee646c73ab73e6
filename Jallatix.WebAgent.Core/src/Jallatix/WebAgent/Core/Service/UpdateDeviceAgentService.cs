/*
 * Lets clients check for and download a newer device agent installer. A check queries the update
 * service for the target environment and stores the first newer release on the shared
 * ApiController as LatestAppUpdate. A later download reads that stored release, so a successful
 * check must come first. The installer is cached on disk, fetched again when its MD5 disagrees
 * with the published hash, and deleted if a fresh download fails that check. Both handlers put
 * failures into the response instead of throwing.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Jallatix.WebAgent.Objects.Request;
using Jallatix.WebAgent.Objects.Response;
using GarvoNia.Updates.Objects;
using ServiceStack;

namespace Jallatix.WebAgent.Core.Service
{
    class UpdateDeviceAgentService : ServiceStack.Service
    {
        static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly ApiController _apiController;

        public UpdateDeviceAgentService(ApiController apiController)
        {
            _apiController = apiController;
        }

        /// <summary>
        /// With no stored update, reading its PackageUri throws, and the exception's message ends
        /// up in ErrorMessage.
        /// </summary>
        public async Task<UpdateDeviceAgentResponse> Get(UpdateDeviceAgent obj)
        {
            UpdateDeviceAgentResponse response = new UpdateDeviceAgentResponse();

            try
            {
                Logger.Info("Beginning DeviceAgent upgrade.");
                ProductUpdateDetail update = _apiController.LatestAppUpdate;
                string url = update.PackageUri.AbsoluteUri;
                // The name is the last segment of the package URL, so ".../agent/Setup.msi" gives
                // "Setup.msi". A URL ending in '/' yields an empty name and aborts.
                string filename = Path.GetFileName(url);
                if (string.IsNullOrEmpty(filename))
                {
                    throw new Exception("Could not parse filename from update.");
                }
                // Reusing this fixed path is what lets an already verified installer be returned
                // without downloading it again.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ConfigurationManager.AppSettings["DataFolder"], "Installers");
                string installerFile = Path.Combine(folder, filename);
                Logger.Info($"Installing DeviceAgent installer to {installerFile}.");
                // A cached file that mismatches or cannot be read is removed, because
                // FileMode.CreateNew below would fail on an existing file.
                if (File.Exists(installerFile) && !DoesFileMatchHash(installerFile, update.PackageHash))
                {
                    File.Delete(installerFile);
                }
                if (!File.Exists(installerFile))
                {
                    using (HttpClient client = new HttpClient())
                    {
                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }
                        await using (Stream s = await client.GetStreamAsync(url))
                        {
                            await using (FileStream fs = new FileStream(installerFile, FileMode.CreateNew))
                            {
                                await s.CopyToAsync(fs);
                            }
                        }
                    }

                    // On a mismatch the new file is deleted so that the next request starts over
                    // instead of reusing it.
                    if (!DoesFileMatchHash(installerFile, update.PackageHash))
                    {
                        File.Delete(installerFile);
                        throw new Exception("Downloaded file hash did not match the reported file hash");
                    }
                }
                response.File = installerFile;
                response.Success = true;
                Logger.Info($"DeviceAgent downloaded {installerFile} with status - {response.Success}");
            }
            catch (Exception exc)
            {
                response.ErrorMessage = exc.Message;
                ErrorReporter.ReportError(exc);
            }

            return response;
        }

        /// <summary>
        /// Compares the file's MD5, written as hex without dashes, to the expected hash ignoring
        /// case. Any failure to open or hash the file, including a null expected hash, counts as a
        /// mismatch.
        /// </summary>
        private bool DoesFileMatchHash(string filename, string fileHash)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(filename))
                    {
                        var hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                        return fileHash.Equals(hash, StringComparison.InvariantCultureIgnoreCase);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the first returned update whose version is above the caller's, building a
        /// three-part version when BuildNumber is null. Only when one is found does the response
        /// get a Version and the update get stored for the download request.
        /// </summary>
        public async Task<CheckForUpdateResponse> Get(CheckForUpdate obj)
        {
            CheckForUpdateResponse response = new CheckForUpdateResponse();
            try
            {
                ProductUpdateResponse productUpdates = await GetDeviceAgentUpdates(obj.Version);
                ProductUpdateDetail update = productUpdates.ProductUpdates.FirstOrDefault(update =>
                {
                    var updateVersion = update.BuildNumber == null
                        ? new GarvoNia.Versioning.SimpleVersion(update.MajorVersion, update.MinorVersion,
                            update.PatchVersion)
                        : new GarvoNia.Versioning.SimpleVersion(update.MajorVersion, update.MinorVersion,
                            update.PatchVersion, update.BuildNumber.Value);
                    return obj.Version < updateVersion;
                });

                if (update != null)
                {
                    response.Version = update.BuildNumber == null
                        ? new GarvoNia.Versioning.SimpleVersion(update.MajorVersion, update.MinorVersion,
                            update.PatchVersion)
                        : new GarvoNia.Versioning.SimpleVersion(update.MajorVersion, update.MinorVersion,
                            update.PatchVersion, update.BuildNumber.Value);
                    _apiController.LatestAppUpdate = update;
                }
            }
            catch (Exception exc)
            {
                ErrorReporter.ReportError(exc);
            }

            return response;
        }

        private async Task<ProductUpdateResponse> GetDeviceAgentUpdates(GarvoNia.Versioning.SimpleVersion version)
        {
            Connections? connections = ConfigurationManager.GetSection("Connections") as Connections;
            string targetEnv = ApiController.TargetEnvironment.ToString();
            // The update service URL comes from the Connections configuration entry for the
            // current target environment.
            EnvironmentConfiguration env = connections!.Environments[targetEnv];
            string url = env.UpdateServiceUrl;
            // A five-second timeout bounds the query, and a timeout surfaces to
            // Get(CheckForUpdate) as an exception.
            ServiceStack.JsonServiceClient client = new ServiceStack.JsonServiceClient(url) { Timeout = new TimeSpan(0, 0, 5) };


            // The newest version is always requested, with a fixed hardware version of 1.0.0.
            ProductUpdate productUpdate = new ProductUpdate
            {
                CurrentVersion = version,
                NewestVersionOnly = true,
                Product = "device agent",
                ProductHardwareVersion = new GarvoNia.Versioning.SimpleVersion(1, 0, 0),
            };
            return await client.GetAsync(productUpdate);
        }
    }
}
