/*
 * Represents one named environment entry in configuration. Each property reads and writes its
 * attribute through the element's indexer. Every attribute is required, so an entry missing one
 * fails when the configuration loads. The name is the key that Environments uses to find entries.
 */
using System.Configuration;

namespace Jallatix.WebAgent.Core
{
    public class EnvironmentConfiguration : ConfigurationElement
    {
        /// <summary>
        /// This is the key attribute, so it must be unique within the collection. Lookup by
        /// EnvironmentType matches it against the enum member's name, for example Release.
        /// </summary>
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }
        [ConfigurationProperty("JallatixServerApiUrl", IsRequired = true)]
        public string JallatixServerApiUrl
        {
            get { return (string)this["JallatixServerApiUrl"]; }
            set { this["JallatixServerApiUrl"] = value; }
        }
        [ConfigurationProperty("CrystalServerApiUrl", IsRequired = true)]
        public string CrystalServerApiUrl
        {
            get { return (string)this["CrystalServerApiUrl"]; }
            set { this["CrystalServerApiUrl"] = value; }
        }
        [ConfigurationProperty("UpdateServiceUrl", IsRequired = true)]
        public string UpdateServiceUrl
        {
            get { return (string)this["UpdateServiceUrl"]; }
            set { this["UpdateServiceUrl"] = value; }
        }
        [ConfigurationProperty("ManagementConsoleUrl", IsRequired = true)]
        public string ManagementConsoleUrl
        {
            get { return (string)this["ManagementConsoleUrl"]; }
            set { this["ManagementConsoleUrl"] = value; }
        }
        [ConfigurationProperty("ClientId", IsRequired = true)]
        public string ClientId
        {
            get { return (string)this["ClientId"]; }
            set { this["ClientId"] = value; }
        }
        /// <summary>
        /// The bucket attributes are named in upper snake case, unlike their properties, so
        /// configuration files must spell them AWS_S3_DATAFILE_BUCKET and AWS_S3_ERRORLOG_BUCKET.
        /// </summary>
        [ConfigurationProperty("AWS_S3_DATAFILE_BUCKET", IsRequired = true)]
        public string AwsDatafileBucket
        {
            get { return (string)this["AWS_S3_DATAFILE_BUCKET"]; }
            set { this["AWS_S3_DATAFILE_BUCKET"] = value; }
        }
        [ConfigurationProperty("AWS_S3_ERRORLOG_BUCKET", IsRequired = true)]
        public string AwsErrorlogBucket
        {
            get { return (string)this["AWS_S3_ERRORLOG_BUCKET"]; }
            set { this["AWS_S3_ERRORLOG_BUCKET"] = value; }
        }
    }
}
