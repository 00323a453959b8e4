// Stands in for NReco.VideoInfo.MediaInfo (NReco.VideoInfo, which can't be had here): what ffprobe tells of a file.
namespace NReco.VideoInfo
{
    public class MediaInfo
    {
        public string FormatName { get; set; }

        public TimeSpan Duration { get; set; }

        public StreamInfo[] Streams { get; set; }

        public class StreamInfo
        {
            public string CodecName { get; set; }

            /// <summary>"video", "audio", ...</summary>
            public string CodecType { get; set; }

            public int Width { get; set; }

            public int Height { get; set; }

            public float FrameRate { get; set; }
        }
    }
}
