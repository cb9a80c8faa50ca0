// Stand-in for the cloud client library's asset-change records (the library is not in this repository).
using System.Collections.Generic;

namespace JalvorixTeams.models
{
    /// <summary>The server's changes of one asset since a sync point, inline or as a gzip JSON file at changes_s3_url.</summary>
    public class RmpAssetChanges
    {
        public List<RmpAssetChange> change_list { get; set; }
        public string changes_s3_url { get; set; }
        public long last_server_ts { get; set; }
    }

    public class RmpAssetChange
    {
        public string id { get; set; }
        public int? Index { get; set; }
        public string property_path { get; set; }

        /// <summary>The serialized property change, base64.</summary>
        public string property_data { get; set; }

        public long client_ts { get; set; }
        public long server_ts { get; set; }
    }

    /// <summary>Where to upload an asset's file: a signed URL, or the parts of a multipart upload.</summary>
    public class RmpTempAssetUrl
    {
        public string temp_id { get; set; }
        public string temp_asset_url { get; set; }
        public string multipart_key { get; set; }
        public string multipart_upload_id { get; set; }
        public List<string> multipart_urls { get; set; }
    }

    public class RmpTextureUploadUrl
    {
        public string texture_id { get; set; }
        public string url { get; set; }
    }
}
