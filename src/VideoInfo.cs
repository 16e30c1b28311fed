/*
 * Holds one media file's frame width and height, whole-second duration, upper-case extension and
 * size in bytes.
 */
using System;

namespace Video_Joiner
{
    class VideoInfo
    {
        public string FileName { get; set; }
        public string FullPath { get; set; }
        public int Duration { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Type { get; set; }
        public long Size { get; set; }
    }
}
