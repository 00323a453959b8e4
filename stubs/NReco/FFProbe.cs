// Stands in for NReco.VideoInfo.FFProbe (NReco.VideoInfo, which can't be had here).
// Runs the ffprobe executable (ToolPath, else beside the program, else on PATH) and reads its JSON.
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace NReco.VideoInfo
{
    public class FFProbe
    {
        /// <summary>Folder of the ffprobe executable; empty: the program's folder, else PATH.</summary>
        public string ToolPath { get; set; } = "";

        public MediaInfo GetMediaInfo(string inputFile)
        {
            var startInfo = new ProcessStartInfo(NReco.VideoConverter.FFMpegConverter.ToolFile(ToolPath, "ffprobe"),
                "-v quiet -print_format json -show_format -show_streams \"" + inputFile + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            string output;
            Process started;
            try
            {
                started = Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                throw new FFProbeException(-1, "Cannot start ffprobe: " + ex.Message);
            }
            using (Process process = started)
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new FFProbeException(process.ExitCode, "ffprobe failed on " + inputFile);
                }
            }

            JsonObject json = JsonNode.Parse(output) as JsonObject;
            JsonObject format = json?["format"] as JsonObject;
            var info = new MediaInfo
            {
                FormatName = (string)format?["format_name"],
                Duration = TimeSpan.FromSeconds(ToDouble((string)format?["duration"])),
            };
            var streams = new List<MediaInfo.StreamInfo>();
            if (json?["streams"] is JsonArray array)
            {
                foreach (JsonObject s in array.OfType<JsonObject>())
                {
                    streams.Add(new MediaInfo.StreamInfo
                    {
                        CodecName = (string)s["codec_name"],
                        CodecType = (string)s["codec_type"],
                        Width = s["width"] != null ? (int)s["width"] : -1,
                        Height = s["height"] != null ? (int)s["height"] : -1,
                        FrameRate = ToFrameRate((string)s["avg_frame_rate"]),
                    });
                }
            }
            info.Streams = streams.ToArray();
            return info;
        }

        private static double ToDouble(string value)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        private static float ToFrameRate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }
            string[] parts = value.Split('/');
            double den = parts.Length > 1 ? ToDouble(parts[1]) : 1;
            return den == 0 ? 0 : (float)(ToDouble(parts[0]) / den);
        }
    }
}
