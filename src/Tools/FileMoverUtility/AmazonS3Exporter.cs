/*
 * Uploads an exported file to an S3 bucket through AmazonS3Utility, using the credentials, bucket
 * and optional folder prefix from this exporter's settings group. UpdateSettings must run before
 * ExportFile: it stores the settings and derives the metadata, and ExportFile reads both.
 * FileMover's factory makes that call when it builds the exporter. Every setting outside the
 * reserved names below is sent along as object metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LordeVan.Utilities.General;
using System.IO;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    internal class AmazonS3Exporter : iFileMoverExporter
    {
        /// <summary>
        /// Reserved setting names that GetMetadata leaves out of the metadata. The comparison there
        /// is an exact, case-sensitive match.
        /// </summary>
        private const string key_filepath = "filepath";
        private const string key_accesskey = "accesskey";
        private const string key_secretkey = "secretkey";
        private const string key_bucketname = "bucketname";

        private Dictionary<string,string> settings;
        private Dictionary<string, string> metadata;

        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            this.settings = settings;
            this.metadata = GetMetadata(settings);
        }

        public override void ExportFile(string filename, MemoryStream data)
        {
            // combine file path with filename
            AmazonS3Utility util = null;
            try
            {
                string path = "";
                if (settings.ContainsKey(key_filepath))
                {
                    // A slash is added only when it is missing, so a filepath of "out" or "out/"
                    // with the file "a.csv" both give the key "out/a.csv". With no filepath, the
                    // key is the bare file name.
                    path = (settings[key_filepath].EndsWith("/")) ? settings[key_filepath] : settings[key_filepath] + "/";
                }
                path += filename;
                util = new AmazonS3Utility(settings[key_accesskey], settings[key_secretkey]);
                util.UploadData(data, path, settings[key_bucketname], metadata, null);
            }
            finally
            {
                if (util != null) util.Dispose();
            }
        }

        /// <summary>
        /// Get MetaData excluding proprietary settings.
        /// </summary>
        /// <param name="configSettings">config settings.</param>
        /// <returns>Dictionary string, string.</returns>
        private Dictionary<string, string> GetMetadata(Dictionary<string, string> configSettings)
        {
            // Assume they want everything.
            Dictionary<string, string> metadata = new Dictionary<string, string>();
            List<string> proprietarySettingNames = new List<string> { key_accesskey,key_secretkey,key_filepath, key_bucketname,"type" };
            foreach (KeyValuePair<string, string> kvp in configSettings)
            {
                if (!proprietarySettingNames.Contains(kvp.Key))
                {
                        metadata.Add(kvp.Key, kvp.Value);
                }
            }
            // UploadData gets null instead of an empty dictionary when no extra settings exist.
            return (metadata.Count > 0) ? metadata : null;
        }
    }
}
