/*
 * Holds the JSON request for one media download: video and audio URLs and itags, trim times,
 * output format and quality, title and thumbnail.
 */
using Newtonsoft.Json;
using System;

namespace Lannolio

{
    public class MediaItemRequest
    {
        /// <summary>
        /// Three properties have explicit JSON names; the others rely on Json.NET's default name
        /// matching.
        /// </summary>
        [JsonProperty("addonId")]
        public string AddonId { get; set; } = string.Empty;
        [JsonProperty("avoidFilenameCollision")]
        public bool AvoidFilenameCollision { get; set; }
        [JsonProperty("trackUrl")]
        public String TrackUrl { get; set; }
        public string VideoUrl { get; set; }
        public string VideoItag { get; set; }
        public string AudioUrl { get; set; }
        public string AudioItag { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string MediaTime { get; set; }
        public string Title { get; set; }
        public string Format { get; set; }
        public string FormatId { get; set; }
        public string Quality { get; set; }
        public string thumbnailUrl { get; set; }
    }
}
