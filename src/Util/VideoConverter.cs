/*
 * Probes video files with FFProbe, makes jpg thumbnails, and re-encodes videos to h264/aac mp4
 * with FFMpeg, writing outputs into the app's temp folder from ZipUtil.GetTempPath. The two check
 * methods share GetMediaInfo and GetVideoStream, which turn probe failures and files without a
 * video stream into null, so the checks just return false. ConvertVideoToMp4 runs on a thread-pool
 * thread and reports only through the three events. Cancel, called from another thread, sets the
 * shared canceled flag and aborts the converter that the running conversion stored in the field.
 */
using System.IO;
using NReco.VideoConverter;
using NReco.VideoInfo;

namespace LorraRex.Util
{
    // 動画の確認、サムネイル、mp4への変換(ffmpeg)
    public class VideoConverter
    {
        /// <summary>
        /// Two minutes in milliseconds: 2 * 60 * 1000 = 120000, compared against
        /// Duration.TotalMilliseconds.
        /// </summary>
        private const double MAX_DURATION_2MIN = 2 * 60 * 1000;

        public delegate void ConvertProgressHandler(int progress);
        public delegate void ConvertCompleteHandler(string videoPath, double totalMillisecond);
        public delegate void ConvertFailHandler(bool cancel);

        public event ConvertProgressHandler ConvertProgress;
        public event ConvertCompleteHandler ConvertComplete;
        public event ConvertFailHandler ConvertFail;

        private FFMpegConverter converter = null;
        private bool canceled = false;

        // 動画なら幅と高さを返す。isMp4: そのまま送れるmp4(h264)か
        public bool CheckVideoFormat(string path, ref int width, ref int height, ref bool isMp4)
        {
            MediaInfo info = GetMediaInfo(path);
            MediaInfo.StreamInfo video = GetVideoStream(info);
            if (video == null)
            {
                return false;
            }
            width = video.Width;
            height = video.Height;
            // A file counts as ready to send only when the container name includes "mp4" and the
            // first video stream is h264; any other mix sets isMp4 to false but still reports the
            // size.
            isMp4 = info.FormatName != null && info.FormatName.Contains("mp4") && video.CodecName == "h264";
            return true;
        }

        // 動画なら幅と高さを返す。over2Min: 2分を超えるか
        public bool CheckVideoFormatFor2Min(string path, ref int width, ref int height, ref bool over2Min)
        {
            MediaInfo info = GetMediaInfo(path);
            MediaInfo.StreamInfo video = GetVideoStream(info);
            if (video == null)
            {
                return false;
            }
            width = video.Width;
            height = video.Height;
            // The test is strictly greater, so a video of exactly 120000 ms is not over.
            over2Min = info.Duration.TotalMilliseconds > MAX_DURATION_2MIN;
            return true;
        }

        // 一時フォルダにサムネイル(jpg)を作り、そのパスを返す(失敗は"")
        public string GetVideoThumbnail(string videoPath)
        {
            // 32 random characters give a fresh name on each call; the folder path already ends
            // with a separator, so no Combine is needed.
            string thumbPath = ZipUtil.GetTempPath() + CommonUtil.GetRandomStr(32) + ConstantUtil.IMAGE_EXTENSION1;
            return GetVideoThumbnail(videoPath, thumbPath) ? thumbPath : "";
        }

        public bool GetVideoThumbnail(string videoPath, string thumbPath)
        {
            try
            {
                new FFMpegConverter().GetVideoThumbnail(videoPath, thumbPath);
                // The converter may return without writing the file, so the jpg's existence is the
                // success test.
                return File.Exists(thumbPath);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(VideoConverter), "GetVideoThumbnail:" + e.Message);
                return false;
            }
        }

        // mp4(h264/aac)に変換する。結果はイベントで返る
        public void ConvertVideoToMp4(string path, int width, int height)
        {
            // Reset before queuing, so a Cancel from an earlier run does not mark this one as
            // canceled.
            canceled = false;
            // Everything below runs on a pool thread, so event handlers are invoked off the
            // calling thread and must marshal to the UI themselves.
            ThreadPool.QueueUserWorkItem(o =>
            {
                string outputPath = ZipUtil.GetTempPath() + CommonUtil.GetRandomStr(32) + ".mp4";
                try
                {
                    converter = new FFMpegConverter();
                    converter.ConvertProgress += (sender, args) =>
                    {
                        if (args.TotalDuration.TotalMilliseconds > 0)
                        {
                            // Percent of the source duration done, e.g. 30000 ms processed of
                            // 120000 ms gives 25; while the total is unknown (0), nothing is
                            // raised.
                            ConvertProgress?.Invoke((int)(args.Processed.TotalMilliseconds * 100 / args.TotalDuration.TotalMilliseconds));
                        }
                    };
                    var settings = new ConvertSettings()
                    {
                        VideoCodec = "libx264",
                        AudioCodec = "aac",
                        VideoFrameSize = (width > 0 && height > 0) ? $"{width - width % 2}x{height - height % 2}" : null
                    };
                    converter.ConvertMedia(path, null, outputPath, "mp4", settings);
                    // An abort may let ConvertMedia return normally, so the flag is checked before
                    // treating the output as complete.
                    if (canceled)
                    {
                        ConvertFail?.Invoke(true);
                        return;
                    }
                    MediaInfo info = GetMediaInfo(outputPath);
                    // The duration is probed again from the output file; if probing fails, 0 is
                    // reported.
                    ConvertComplete?.Invoke(outputPath, info == null ? 0 : info.Duration.TotalMilliseconds);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(VideoConverter), "ConvertVideoToMp4:" + e.Message);
                    CommonUtil.DeleteFile(outputPath);
                    // When Cancel aborted the run, the exception lands here, and canceled tells
                    // listeners it was a cancel rather than an error.
                    ConvertFail?.Invoke(canceled);
                }
            });
        }

        public void Cancel()
        {
            // Set before Abort, so the conversion thread already sees true when it reaches its
            // checks.
            canceled = true;
            try
            {
                converter?.Abort();
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(VideoConverter), "Cancel:" + e.Message);
            }
        }

        private static MediaInfo GetMediaInfo(string path)
        {
            try
            {
                return new FFProbe().GetMediaInfo(path);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(VideoConverter), "GetMediaInfo:" + e.Message);
                return null;
            }
        }

        private static MediaInfo.StreamInfo GetVideoStream(MediaInfo info)
        {
            if (info?.Streams == null) return null;
            foreach (var stream in info.Streams)
            {
                // Only the first video stream is used; audio-only files yield null.
                if (stream.CodecType == "video") return stream;
            }
            return null;
        }
    }
}
