using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// Puts objects into Amazon S3 (AWSSDK.S3). The endpoint comes from the appSettings key
    /// AmazonS3ServiceURL, else the environment variable AWS_ENDPOINT_URL_S3, else Amazon's own for the
    /// region (appSettings AmazonS3Region, default us-east-1). A service URL uses path-style addressing.
    /// </summary>
    public class AmazonS3Utility : IDisposable
    {
        public const string KEY_ServiceUrl = "AmazonS3ServiceURL";
        public const string KEY_Region = "AmazonS3Region";

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(AmazonS3Utility));

        private readonly AmazonS3Client _client;

        public AmazonS3Utility(string accessKey, string secretKey)
        {
            string region = ConfigurationManager.AppSettings[KEY_Region] ?? "us-east-1";
            AmazonS3Config config = new AmazonS3Config { RegionEndpoint = RegionEndpoint.GetBySystemName(region) };
            string serviceUrl = ConfigurationManager.AppSettings[KEY_ServiceUrl];
            if (string.IsNullOrEmpty(serviceUrl))
            {
                serviceUrl = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3");
            }
            if (!string.IsNullOrEmpty(serviceUrl))
            {
                config.ServiceURL = serviceUrl;
                config.ForcePathStyle = true;
                config.AuthenticationRegion = region;
            }
            _client = new AmazonS3Client(accessKey, secretKey, config);
        }

        /// <summary>
        /// Uploads data from its current position as the object key in bucket, with the metadata
        /// (may be null) as x-amz-meta-* headers. A null contentType lets S3 pick one from the key.
        /// </summary>
        public void UploadData(MemoryStream data, string key, string bucket, Dictionary<string, string> metadata, string contentType)
        {
            PutObjectRequest request = new PutObjectRequest
            {
                BucketName = bucket,
                Key = key,
                InputStream = data,
                AutoCloseStream = false
            };
            if (contentType != null)
            {
                request.ContentType = contentType;
            }
            if (metadata != null)
            {
                foreach (KeyValuePair<string, string> kvp in metadata)
                {
                    request.Metadata.Add(kvp.Key, kvp.Value);
                }
            }
            _client.PutObject(request);
            _log.Debug(string.Format("Uploaded {0} bytes to s3://{1}/{2}", data.Length, bucket, key));
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
