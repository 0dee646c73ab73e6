/*
 * Uploads data files and log files to Amazon S3. The constructor posts a JWT to the API URL
 * configured for the current target environment and gets temporary AWS credentials back. It then
 * builds two S3 clients in the US West 1 region with them, one for the data-file bucket and one
 * for the error-log bucket. The instance upload methods report failures through ErrorReporter and
 * return false. The static pre-signed URL upload needs no credentials and only logs its failures.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using GarvoNia.DataLogging.API.ServiceModel;
using ServiceStack;
using System.Configuration;
using System.Net.Http;
using NLog;
using NLog.Targets;

namespace Jallatix.WebAgent.Core {

    public class S3Manager
    {
        readonly AmazonS3Client _s3DataLogClient;
        readonly AmazonS3Client _s3ErrorLogClient;
        readonly string _dataFileBucket;
        readonly string _errorLogBucket;

        /// <summary>
        /// Blocks on a network call; if the configuration lookup or the token exchange fails, the
        /// exception leaves the constructor.
        /// </summary>
        public S3Manager(string jwtRequestToken) {

            var environment = (ConfigurationManager.GetSection("Connections") as Connections).Environments[ApiController.TargetEnvironment.ToString()];
            var regionEndpoint = RegionEndpoint.USWest1;
            // The returned key pair and session token are used as they are; nothing in this class
            // renews them.
            var serverResponse = GetTemporaryS3Token(jwtRequestToken);
            var keyId = serverResponse.AccessKeyId;
            var secretAccessKey = serverResponse.SecretAccessKey;
            var sessionToken = serverResponse.SessionToken;

            _dataFileBucket = environment.AwsDatafileBucket;
            _s3DataLogClient = new AmazonS3Client(keyId, secretAccessKey, sessionToken,regionEndpoint);

            _errorLogBucket = environment.AwsErrorlogBucket;
            _s3ErrorLogClient = new AmazonS3Client(keyId, secretAccessKey, sessionToken, regionEndpoint);
        }

        private S3AccessResponse GetTemporaryS3Token(string jwtRequestToken) {

            var crystalServerApiUrl = (ConfigurationManager.GetSection("Connections") as Connections).Environments[ApiController.TargetEnvironment.ToString()].CrystalServerApiUrl;
            var serviceClient = new JsonServiceClient(crystalServerApiUrl);

            var request = new S3AccessRequest {
                JwtRequestToken = jwtRequestToken
            };

            return serviceClient.Post(request);
        }

        /// <summary>
        /// Stores the file in the data-file bucket under the key fileDestination as text/csv and
        /// returns false on any failure.
        /// </summary>
        public async Task<bool> UploadLogAsync(string fileSourcePath, string fileDestination) {
            var success = true;
            try {
                var request = new PutObjectRequest {
                    BucketName = _dataFileBucket,
                    ContentType = "text/csv",
                    FilePath = fileSourcePath,
                    Key = fileDestination,

                };

                await _s3DataLogClient.PutObjectAsync(request);
            }
            catch (Exception e) {
                success = false;
                ErrorReporter.ReportError(e);
            }

            return success;
        }

        /// <summary>
        /// Sends the file with a plain HTTP PUT to the pre-signed URL, so the URL alone authorizes
        /// the upload. A non-success status throws from EnsureSuccessStatusCode and becomes false.
        /// </summary>
        public static async Task<bool> UploadToS3WithUrl(string filePath, string preSignedUrl) {
            var success = true;
            try {
                using (var fileStream = File.OpenRead(filePath)) {
                    var stream = new StreamContent(fileStream);
                    stream.Headers.Add("Content-Type", "text/csv");

                    var client = new HttpClient();
                    var response = await client.PutAsync(preSignedUrl, stream);
                    response.EnsureSuccessStatusCode();
                }
            }
            catch(Exception e) {
                Logger.Error(e);
                success = false;
            }

            return success;
        }

        protected static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Renders the file name of the NLog target "file" for the current time to find today's
        /// service log, and takes ADA.log from the same folder as the second upload. Each file is
        /// uploaded only if it exists, so the method returns true when neither exists.
        /// </summary>
        public async Task<bool> UploadErrorLogsAsync(string userEmail) {
            var success = true;
            try {
                // A missing target, or one that is not a FileTarget, throws here or on the next
                // lines; the catch reports it and the result is false.
                var fileTarget = (FileTarget)LogManager.Configuration.FindTargetByName("file");
                var logEventInfo = new LogEventInfo { TimeStamp = DateTime.Now };
                var fileName = fileTarget.FileName.Render(logEventInfo);
                var file = new FileInfo(fileName);
                var deviceAgentLog = Path.Combine(file.DirectoryName, "ADA.log");

                var date = DateTime.Now.ToString("yyyyMMdd");

                if (File.Exists(fileName)) {
                    // The key is the email, a slash, the yyyyMMdd date and a suffix, giving one
                    // object per user per day. A second upload on the same day uses the same key.
                    var destination = userEmail + "/" + date + "_Service.log";
                    var fileTransferUtility = new TransferUtility(_s3ErrorLogClient);
                    await fileTransferUtility.UploadAsync(fileName, _errorLogBucket, destination);
                }

                //Also upload the ADA.log
                if (File.Exists(deviceAgentLog)) {
                    var destinationForSecondaryLog = userEmail + "/" + date + "_ADA.log";
                    var fileTransferUtility = new TransferUtility(_s3ErrorLogClient);
                    await fileTransferUtility.UploadAsync(deviceAgentLog, _errorLogBucket, destinationForSecondaryLog);
                }
            }
            catch (Exception e) {
                success = false;
                ErrorReporter.ReportError(e);
            }

            return success;
        }
    }
}
