// Stands in for NReco.VideoConverter.ConvertSettings (NReco.VideoConverter, which can't be had here).
namespace NReco.VideoConverter
{
    public class ConvertSettings
    {
        /// <summary>Extra ffmpeg arguments for the output.</summary>
        public string CustomOutputArgs { get; set; }

        /// <summary>Output frame size, e.g. "1280x720".</summary>
        public string VideoFrameSize { get; set; }

        public string VideoCodec { get; set; }

        public string AudioCodec { get; set; }

        /// <summary>Seconds of the input to convert; null: all.</summary>
        public float? MaxDuration { get; set; }
    }
}
