/*
 * Holds a downloaded file's name, bytes and MIME type, defaulting to an empty octet stream.
 */
using System;

namespace FireDB.Models
{
    public class DownloadedFileDto
    {
        public string FileName { get; set; } = "download.bin";
        public byte[] Bytes { get; set; } = Array.Empty<byte>();
        public string ContentType { get; set; } = "application/octet-stream";
    }
}
