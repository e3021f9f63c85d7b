/*
 * Serializable data for one download task: URL, chosen format codes, title, digest, an id name,
 * and subtitle and format options.
 */
using System;

namespace YT4KDownloader
{
    [Serializable]
    public class OneTask
    {
        public string videoUrl { get; set; }
        public string formatsStr { get; set; }
        public string videoTitle { get; set; }
        public string formatDigest { get; set; }

        public string idName { get; set; }
        public int subtitleOp { get; set; }
        public string formatSpecical { get; set; }
    }
}
