/*
 * Loads local image files into GDI+ bitmaps, falling back to a WebP decoder when GDI+ cannot read
 * them, then shrinks, orients and re-encodes them into new files. It returns each new file's full
 * path, or an empty string on failure. The compress methods share one sequence: check the file
 * exists, derive a format from the extension, look up a codec, load, compute a scale from the
 * longer side, copy or resize, apply the EXIF orientation read from the source file, then save
 * with a quality parameter. Other helpers compute thumbnail display sizes, draw coloured letter
 * avatars, and convert GDI+ bitmaps to WPF bitmap sources. Besides constants the class keeps no
 * state of its own; what it shares lives in files on disk under the folder returned by DataManager
 * or in the temp folder.
 */
using LorraRex.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorraRex.Util
{
    class ImageUtil
    {
        /// <summary>
        /// EXIF tag ID of the orientation property. BitmapOrientation and ImageOrientation look it
        /// up in a loaded image's PropertyIdList, and ImageOrientation removes it after rotating
        /// the pixels.
        /// </summary>
        public const int OrientationId = 0x0112;
        // アプリに含まれる画像(システムの画像)のフォルダ
        public const string SystemImageDir = "/Resources/";

        // 画面のタイトルバーのアイコン
        public static string GetAppIconT2()
        {
            return AppUtil.GetAppIconName();
        }

        // Define thumb size
        const int MAX_SIZE = 250; // max image size (height or width)
        const int MAX_WIDTH_SIZE = 350; // max image width 
        const int MIN_SIZE = 50;  // min image size (height or width)
        /// <summary>
        /// Longest side, in pixels, kept by CompressImage, CompressImageForPost and
        /// CompressImageTempSave, and the basis of the 1.5 times check in CheckImageSize.
        /// </summary>
        const float SCALE_MAX_SIZE = 2560.0f;

        /// <summary>
        /// Writes a copy of file into the Image subfolder under a .jpg name, shrunk so its longer
        /// side is at most 640 pixels. Quality defaults to 20. Returns the full path of the new
        /// file, or an empty string when the file is missing, its extension is not recognised, or
        /// it cannot be loaded.
        /// </summary>
        public static string CompressThumb(string file, long quality = 20)
        {
            if (!File.Exists(file))
            {
                return string.Empty;
            }

            // Get image format
            ImageFormat imageFormat = GetImageFormat(file);
            // GetImageFormat returns null for any extension it does not list, so unknown types
            // stop here before the file is opened.
            if (imageFormat == null)
            {
                return string.Empty;
            }

            // For write data
            ImageCodecInfo jpgEncoder = GetEncoder(imageFormat);

            // LoadToBitmap tries GDI+ first and then WebP decoding, returning null only when both
            // fail.
            Bitmap img = LoadToBitmap(file);
            if (img == null)
            {
                LogUtil.GetInstance().Debug(typeof(ImageUtil), "Image file is invalid!");
                return string.Empty;
            }
            System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;

            double scale = 0;
            // The scale is the longer side divided by 640. For a 1920 by 1080 image it is 3,
            // giving a 640 by 360 copy; a square image takes the height branch, which gives the
            // same value.
            if (img.Width > img.Height)
            {
                scale = (float)img.Width / 640.0f;
            }
            else
            {
                scale = (float)img.Height / 640.0f;
            }

            Bitmap srcImg;
            // Images whose longer side is 640 or less get an unscaled copy instead, so small
            // images are never enlarged.
            if (scale > 1)
            {
                srcImg = new Bitmap(img, new System.Drawing.Size(System.Convert.ToInt32(img.Width / scale), System.Convert.ToInt32(img.Height / scale)));
            }
            else
            {
                srcImg = new Bitmap(img);
            }

            // Orientation is applied after resizing, to the copy, using the tag read from the
            // source file on disk; for a 90 or 270 degree case the saved width and height are
            // swapped relative to the resized size.
            BitmapOrientation(srcImg, file);
            // Image write parameter
            EncoderParameters parameters = new EncoderParameters(1);
            EncoderParameter para = new EncoderParameter(encoder, quality);
            parameters.Param[0] = para;

            // Create save file
            string saveFile = "\\" + TimeUtil.GetCurrentMilliseconds().ToString() + ".jpg";
            // The Image subfolder is created on demand, so callers need not prepare it.
            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\Image"))
            {
                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\Image");
            }
            while (File.Exists(DataManager.GetInstance().GetFolder() + "\\Image" + saveFile))
            {
                saveFile = "\\" + TimeUtil.GetCurrentMilliseconds().ToString() + ".jpg";
            }
            string filePath = DataManager.GetInstance().GetFolder() + "\\Image" + saveFile;

            // Save
            srcImg.Save(filePath, jpgEncoder, parameters);

            // Disposing img releases the lock GDI+ holds on the source file while a bitmap loaded
            // from its path is alive.
            img.Dispose();
            srcImg.Dispose();

            // FileInfo turns the concatenated path into an absolute full path for the caller.
            FileInfo imageFile = new FileInfo(DataManager.GetInstance().GetFolder() + "\\Image" + saveFile);
            return imageFile.FullName;
        }

        /// <summary>
        /// Same pipeline as CompressThumb, but the longer side is capped at SCALE_MAX_SIZE and the
        /// caller supplies the quality; output also goes to the Image subfolder. Example: a 5120 by
        /// 3840 image gives scale 2 and is saved at 2560 by 1920.
        /// </summary>
        public static string CompressImage(string file, long quality)
        {
            if (!File.Exists(file))
            {
                return string.Empty;
            }

            // Get image format
            ImageFormat imageFormat = GetImageFormat(file);
            if (imageFormat == null)
            {
                return string.Empty;
            }

            // For write data
            ImageCodecInfo jpgEncoder = GetEncoder(imageFormat);

            Bitmap img = LoadToBitmap(file);
            if (img == null)
            {
                LogUtil.GetInstance().Debug(typeof(ImageUtil), "Image file is invalid.");
                return string.Empty;
            }
            System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;

            double scale = 0;
            if (img.Width > img.Height)
            {
                scale = (float)img.Width / SCALE_MAX_SIZE;
            }
            else
            {
                scale = (float)img.Height / SCALE_MAX_SIZE;
            }

            Bitmap srcImg;
            if (scale > 1)
            {
                srcImg = new Bitmap(img, new System.Drawing.Size(System.Convert.ToInt32(img.Width / scale), System.Convert.ToInt32(img.Height / scale)));
            }
            else
            {
                srcImg = new Bitmap(img);
            }

            BitmapOrientation(srcImg, file);
            // Image write parameter
            EncoderParameters parameters = new EncoderParameters(1);
            EncoderParameter para = new EncoderParameter(encoder, quality);
            parameters.Param[0] = para;

            // Create save file
            string saveFile = "\\" + TimeUtil.GetCurrentMilliseconds().ToString() + ".jpg";

            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\Image"))
            {
                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\Image");
            }
            while (File.Exists(DataManager.GetInstance().GetFolder() + "\\Image" + saveFile))
            {
                saveFile = "\\" + TimeUtil.GetCurrentMilliseconds().ToString() + ".jpg";
            }
            string filePath = DataManager.GetInstance().GetFolder() + "\\Image" + saveFile;

            // Save
            srcImg.Save(filePath, jpgEncoder, parameters);

            img.Dispose();
            srcImg.Dispose();

            FileInfo imageFile = new FileInfo(DataManager.GetInstance().GetFolder() + "\\Image" + saveFile);
            return imageFile.FullName;
        }

        /// <summary>
        /// Same pipeline as CompressImage, but the result goes to the post subfolder and the final
        /// pixel size is reported through width and height.
        /// </summary>
        public static string CompressImageForPost(string file, long quality, out int width, out int height)
        {
            // The out values are set first, so every early return reports 0 by 0 alongside the
            // empty string.
            width = 0;
            height = 0;

            if (!File.Exists(file))
            {
                return string.Empty;
            }

            // Get image format
            ImageFormat imageFormat = GetImageFormat(file);
            if (imageFormat == null)
            {
                return string.Empty;
            }

            // For write data
            ImageCodecInfo jpgEncoder = GetEncoder(imageFormat);

            Bitmap img = LoadToBitmap(file);
            if (img == null)
            {
                LogUtil.GetInstance().Debug(typeof(ImageUtil), "Image file is invalid!");
                return string.Empty;
            }
            System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;

            double scale = 0;
            if (img.Width > img.Height)
            {

                scale = (float)img.Width / SCALE_MAX_SIZE;
            }
            else
            {
                scale = (float)img.Height / SCALE_MAX_SIZE;
            }

            Bitmap srcImg;
            if (scale > 1)
            {
                srcImg = new Bitmap(img, new System.Drawing.Size(System.Convert.ToInt32(img.Width / scale), System.Convert.ToInt32(img.Height / scale)));
            }
            else
            {
                srcImg = new Bitmap(img);
            }

            // Rotation happens before width and height are read, so a photo stored sideways
            // reports its upright dimensions.
            BitmapOrientation(srcImg, file);

            // Image write parameter
            EncoderParameters parameters = new EncoderParameters(1);
            EncoderParameter para = new EncoderParameter(encoder, quality);
            parameters.Param[0] = para;

            // Create save file
            string saveFile = "\\" + TimeUtil.GetCurrentMilliseconds().ToString() + ".jpg";

            // The post subfolder is separate from the Image folder used by the other compress
            // methods and is likewise created on demand.
            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\post"))
            {
                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\post");
            }
            while (File.Exists(DataManager.GetInstance().GetFolder() + "\\post" + saveFile))
            {
                saveFile = "\\" + TimeUtil.GetCurrentMilliseconds().ToString() + ".jpg";
            }
            srcImg.Save(DataManager.GetInstance().GetFolder() + "\\post" + saveFile, jpgEncoder, parameters);

            // These are read before srcImg is disposed below, while the bitmap can still report
            // its size.
            width = srcImg.Width;
            height = srcImg.Height;

            img.Dispose();
            srcImg.Dispose();

            // Save file and return true
            FileInfo postImage = new FileInfo(DataManager.GetInstance().GetFolder() + "\\post" + saveFile);
            return postImage.FullName;
        }

        //check and copy
        public static string CheckZipPath(string path)
        {
            // Accepts an existing .zip file of at most 10 MB and copies it into the Image
            // subfolder under a millisecond-timestamp name, returning the copy's full path. A
            // missing file, another extension or a larger file yields an empty string. The
            // extension test lower-cases the path, so .ZIP also passes.
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            if (!path.ToLower().EndsWith(".zip"))
            {
                return string.Empty;
            }

            FileInfo imageFile = new FileInfo(path);
            // The test is strictly greater than, so a file of exactly 10485760 bytes is still
            // accepted.
            if (imageFile.Length > 10485760 /* 1024 * 1024 * 10 */)
            {
                LogUtil.GetInstance().Debug(typeof(ImageUtil), "Upload image too max. FileLen: " + imageFile.Length);
                return string.Empty;
            }

            string saveFile = "\\" + TimeUtil.GetCurrentMilliseconds().ToString() + ".zip";

            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\Image"))
            {
                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\Image");
            }

            while (File.Exists(DataManager.GetInstance().GetFolder() + "\\Image" + saveFile))
            {
                saveFile = "\\" + TimeUtil.GetCurrentMilliseconds().ToString() + ".zip";
            }

            // Copy errors are swallowed here. The existence check below decides the result, so a
            // failed copy is logged and returns an empty string.
            try
            {
                // imageFile is reassigned to the destination before copying, so the check below
                // tests the copy, not the source.
                imageFile = new FileInfo(DataManager.GetInstance().GetFolder() + "\\Image" + saveFile);
                File.Copy(path, imageFile.FullName, true);
            }
            catch (Exception)
            {
            }

            if (!File.Exists(imageFile.FullName))
            {
                LogUtil.GetInstance().Debug(typeof(ImageUtil), "Upload image source path is invalid!" + imageFile.FullName);
                return string.Empty;
            }

            return imageFile.FullName;
        }

        /// <summary>
        /// Loads a WPF image from thumbPath. If its longer side exceeds 960 (1.5 times 640), the
        /// method rewrites the file on disk with a 640 longer side at quality 20 and loads it
        /// again. OnLoad caching reads the whole file during EndInit and then releases it, so
        /// ResizeImage can overwrite it; Freeze makes the image usable from other threads.
        /// </summary>
        public static BitmapImage LoadThumbBitmapImage(string thumbPath)
        {
            BitmapImage shrinkImage = new BitmapImage();
            shrinkImage.BeginInit();
            shrinkImage.UriSource = new System.Uri(thumbPath, UriKind.Relative);
            shrinkImage.CacheOption = BitmapCacheOption.OnLoad;
            shrinkImage.EndInit();
            shrinkImage.Freeze();

            double scale = 0;
            if (shrinkImage.Width > shrinkImage.Height)
            {
                // BitmapImage Width and Height are in device-independent units, so for files not
                // at 96 DPI this ratio differs from the pixel ratio.
                scale = shrinkImage.Width / 640;
            }
            else
            {
                scale = shrinkImage.Height / 640;
            }

            // Example: a 1600 by 1200 thumbnail at 96 DPI gives scale 2.5 and is rewritten as 640
            // by 480. One that is 900 wide gives about 1.41 and is returned as loaded.
            if (scale > 1.5)
            {
                ResizeImage(thumbPath, scale, 20);
                // A new BitmapImage is needed because the first one is frozen and still holds the
                // old pixels.
                shrinkImage = new BitmapImage();
                shrinkImage.BeginInit();
                shrinkImage.UriSource = new System.Uri(thumbPath, UriKind.Relative);
                shrinkImage.CacheOption = BitmapCacheOption.OnLoad;
                shrinkImage.EndInit();
                shrinkImage.Freeze();
            }

            return shrinkImage;
        }

        /// <summary>
        /// Rewrites the file at path in place when its longer side exceeds 3840 pixels (1.5 times
        /// 2560), shrinking it to 2560 at quality 100. Smaller images and unreadable files are left
        /// alone, and exceptions are only logged.
        /// </summary>
        public static void CheckImageSize(string path)
        {
            try
            {
                Bitmap img = LoadToBitmap(path);
                if (img == null)
                {
                    return;
                }

                double scale = 0;
                if (img.Width > img.Height)
                {
                    scale = img.Width / SCALE_MAX_SIZE;
                }
                else
                {
                    scale = img.Height / SCALE_MAX_SIZE;
                }

                // The bitmap is disposed before ResizeImage reloads and overwrites the same file,
                // which GDI+ would otherwise keep locked.
                img.Dispose();

                if (scale > 1.5)
                {
                    ResizeImage(path, scale, 100);
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(ImageUtil), ex.Message);
            }
        }

        /// <summary>
        /// Writes the pixel size into width and height only when the file loads; otherwise both
        /// keep the values the caller passed in. GetImageWidthAndHeight, by contrast, outputs zeros
        /// on failure.
        /// </summary>
        public static void GetImageSize(string path, ref int width, ref int height)
        {
            try
            {
                Bitmap img = LoadToBitmap(path);
                if (img == null)
                {
                    return;
                }
                width = img.Width;
                height = img.Height;
                img.Dispose();
                img = null;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Thumbnail counterpart of CheckImageSize. Files whose longer side exceeds 960 pixels are
        /// rewritten in place with a 640-pixel longer side at quality 20, and all errors are
        /// silently ignored.
        /// </summary>
        public static void CheckThumbSize(string thumbPath)
        {
            try
            {
                Bitmap img = LoadToBitmap(thumbPath);
                if (img == null)
                {
                    return;
                }
                double scale = 0;
                if (img.Width > img.Height)
                {
                    scale = (float)img.Width / 640.0f;
                }
                else
                {
                    scale = (float)img.Height / 640.0f;
                }

                img.Dispose();

                if (scale > 1.5)
                {
                    ResizeImage(thumbPath, scale, 20);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// True only when the file exists, loads, and either dimension is strictly greater than its
        /// limit. A missing or unreadable file, or any exception, gives false. Example: a 1000 by
        /// 500 image checked against 800 by 800 returns true.
        /// </summary>
        public static bool IsOverSizeImage(string path, int width, int height)
        {
            bool ret = false;

            try
            {
                if (File.Exists(path))
                {
                    Bitmap img = LoadToBitmap(path);
                    if (img == null)
                    {
                        // An unloadable file returns the same false as an image that fits.
                        return ret;
                    }
                    if (img.Width > width || img.Height > height)
                    {
                        ret = true;
                    }
                    img.Dispose();
                }
            }
            catch (Exception ex)
            {
            }

            return ret;
        }

        /// <summary>
        /// Loads path, divides both sides by scaleFactor, and saves the result back over the same
        /// path with the given quality. Callers pass the ratio of the longer side to their target,
        /// so the new longer side equals the target; a scale of 2.5 turns 1600 by 1200 into 640 by
        /// 480. Any exception is swallowed, including the one GetEncoder throws when GetImageFormat
        /// returns null for an unknown extension.
        /// </summary>
        private static void ResizeImage(string path, double scaleFactor, long quality)
        {
            try
            {
                Bitmap srcBmap = LoadToBitmap(path);
                if (srcBmap == null)
                {
                    return;
                }
                // Get image format
                ImageFormat imageFormat = GetImageFormat(path);

                ImageCodecInfo jpgEncoder = GetEncoder(imageFormat);

                System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;

                // Convert.ToInt32 rounds to the nearest integer, with ties going to even, so 1601
                // / 2.5 = 640.4 becomes 640.
                Bitmap shrinkImage = new Bitmap(srcBmap, new System.Drawing.Size(System.Convert.ToInt32(srcBmap.Width / scaleFactor), System.Convert.ToInt32(srcBmap.Height / scaleFactor)));

                // The source is disposed before Save so its file lock is released and the same
                // path can be written.
                srcBmap.Dispose();

                // Image write parameter
                EncoderParameters parameters = new EncoderParameters(1);
                EncoderParameter para = new EncoderParameter(encoder, quality);
                parameters.Param[0] = para;

                // Save file
                shrinkImage.Save(path, jpgEncoder, parameters);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scans the codec list from GetImageDecoders for the entry whose FormatID equals the
        /// format's GUID, and returns null when none matches. A null format throws here.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Pairs a BackgroundActionType with an untyped Param; no method in this class reads it.
        /// </summary>
        public class EditBackgroundAction
        {
            public BackgroundActionType Type { get; set; }
            public object Param { get; set; }
        }

        public enum BackgroundActionType
        {
            Setbackground,
        }

        /// <summary>
        /// Values 1 to 8 follow the EXIF orientation tag. Unknown (0) is not a tag value and
        /// matches no case in the orientation switches, so it changes nothing.
        /// </summary>
        public enum ExifOrientations
        {
            Unknown = 0,
            TopLeft = 1,
            TopRight = 2,
            BottomRight = 3,
            BottomLeft = 4,
            LeftTop = 5,
            RightTop = 6,
            RightBottom = 7,
            LeftBottom = 8
        }

        /// <summary>
        /// Outputs the pixel size of the image at path, or 0 by 0 when it cannot be loaded; in that
        /// case only a debug message is logged.
        /// </summary>
        public static void GetImageWidthAndHeight(string path, out int resultWidth, out int resultHeight)
        {
            int width = 0, height = 0;

            Bitmap img = LoadToBitmap(path);
            if (img == null)
            {
                LogUtil.GetInstance().Debug(typeof(ImageUtil), "the image may be filed");
            }
            else
            {
                width = img.Width;
                height = img.Height;
                img.Dispose();
            }

            resultWidth = width;
            resultHeight = height;
        }

        /// <summary>
        /// Fits a WPF image into a 350 by 250 box while keeping its aspect ratio, enlarges it when
        /// both sides are under 50, and otherwise returns its own size truncated to int. Example:
        /// 700 by 250 exceeds the width limit, the divisor is max(2, 1) = 2, and the result is 350
        /// by 125.
        /// </summary>
        public static void CalculateThumbWidthAndHeight(BitmapImage source, out int resultWidth, out int resultHeight)
        {
            if (source.Width > MAX_WIDTH_SIZE || source.Height > MAX_SIZE)
            {
                // Larger than max
                double value = Math.Max(source.Width / (double)MAX_WIDTH_SIZE, source.Height / (double)MAX_SIZE);
                // Taking the larger ratio puts the side that overflows most exactly on its limit.
                // 400 by 100 gives max(1.14, 0.4) and yields 350 by 87 after truncation.
                resultWidth = (int)(source.Width / value);
                resultHeight = (int)(source.Height / value);
            }
            else if (source.Width < MIN_SIZE && source.Height < MIN_SIZE)
            {
                // Smaller than min
                double value = Math.Min(MIN_SIZE / source.Width, MIN_SIZE / source.Height);
                // The smaller ratio lets the longer side reach 50 without the shorter side passing
                // it. 20 by 40 gives min(2.5, 1.25) = 1.25 and yields 25 by 50. A single zero side
                // gives an infinite ratio for that side, so Min picks the other one.
                resultWidth = (int)(source.Width * value);
                resultHeight = (int)(source.Height * value);
            }
            else
            {
                // Normal
                resultWidth = (int)source.Width;
                resultHeight = (int)source.Height;
            }
        }

        /// <summary>
        /// Same rules as the BitmapImage overload for integer sizes. The casts to double keep the
        /// ratios from being cut by integer division.
        /// </summary>
        public static void CalculateThumbWidthAndHeight(int width, int height, out int resultWidth, out int resultHeight)
        {
            if (width > MAX_WIDTH_SIZE || height > MAX_SIZE)
            {
                // Larger than max
                double value = Math.Max(width / (double)MAX_WIDTH_SIZE, height / (double)MAX_SIZE);
                resultWidth = (int)(width / value);
                resultHeight = (int)(height / value);
            }
            else if (width < MIN_SIZE && height < MIN_SIZE)
            {
                // Smaller than min
                double value = Math.Min(MIN_SIZE / (double)width, MIN_SIZE / (double)height);
                resultWidth = (int)(width * value);
                resultHeight = (int)(height * value);
            }
            else
            {
                // Normal
                resultWidth = width;
                resultHeight = height;
            }
        }

        /// <summary>
        /// Same rules again for double sizes such as WPF layout values; the int casts truncate the
        /// results toward zero.
        /// </summary>
        public static void CalculateThumbWidthAndHeight(double srcWidth, double srcHeight, out int resultWidth, out int resultHeight)
        {
            if (srcWidth > MAX_WIDTH_SIZE || srcHeight > MAX_SIZE)
            {
                // Larger than max
                double value = Math.Max(srcWidth / (double)MAX_WIDTH_SIZE, srcHeight / (double)MAX_SIZE);
                resultWidth = (int)(srcWidth / value);
                resultHeight = (int)(srcHeight / value);
            }
            else if (srcWidth < MIN_SIZE && srcHeight < MIN_SIZE)
            {
                // Smaller than min
                double value = Math.Min(MIN_SIZE / srcWidth, MIN_SIZE / srcHeight);
                resultWidth = (int)(srcWidth * value);
                resultHeight = (int)(srcHeight * value);
            }
            else
            {
                // Normal
                resultWidth = (int)srcWidth;
                resultHeight = (int)srcHeight;
            }
        }

        /// <summary>
        /// Maps the lower-cased extension to a GDI+ format: .bmp, .jpg or .jpeg, .png, .gif, and
        /// .webp, which is given the JPEG format. Anything else returns null, which the compress
        /// methods treat as failure.
        /// </summary>
        private static ImageFormat GetImageFormat(string file)
        {
            if (file.ToLower().EndsWith(".bmp"))
            {
                return ImageFormat.Bmp;
            }
            else if (file.ToLower().EndsWith(".jpg") || file.ToLower().EndsWith(".jpeg"))
            {
                return ImageFormat.Jpeg;
            }
            else if (file.ToLower().EndsWith(".png"))
            {
                return ImageFormat.Png;
            }
            else if (file.ToLower().EndsWith(".gif"))
            {
                return ImageFormat.Gif;
            }
            else if (file.ToLower().EndsWith(".webp"))
            {
                // WebP files still load through the WebP fallback in LoadToBitmap; this choice
                // only selects the codec used when saving.
                return ImageFormat.Jpeg;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Draws a 60 by 60 avatar: a background from getAvatarBGColor keyed by the numeric group
        /// ID, plus up to the first two characters of displayText centred in white at the given
        /// point size. The image is returned through BitmapToBitmapImage, which yields null if
        /// conversion fails.
        /// </summary>
        public static BitmapImage getGroupPhoto(string displayText, string groupIdTxt, float fontSize = 11F)
        {
            System.Int64 groupId = 0;
            try
            {
                // A non-numeric, empty or null ID leaves groupId at 0, which selects the first
                // colour and skips the text below.
                groupId = System.Int64.Parse(groupIdTxt);
            }
            catch (Exception ex)
            {

            }

            Bitmap b = new Bitmap(60, 60);

            System.Drawing.Color bgColor = getAvatarBGColor(groupId);

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b);
            using (System.Drawing.SolidBrush backgroundBrush = new System.Drawing.SolidBrush(bgColor))
            {
                g.FillRectangle(backgroundBrush, 0, 0, b.Width, b.Height);
            }

            // A plain coloured square is returned when there is no ID or no text.
            if (groupId == 0 || displayText == null || displayText.Length == 0)
            {
                g.Flush();
                return BitmapToBitmapImage(b);
            }

            string displayChar;
            if (displayText.Length > 1)
            {
                // Any text longer than one character shows its first two, so "Sales" shows "Sa"; a
                // one-character text shows itself.
                displayChar = displayText.Substring(0, 2);
            }
            else
            {
                displayChar = displayText.Substring(0, 1);
            }

            // The layout rectangle starts at 1,1 rather than 0,0, shifting the centred text one
            // pixel right and down.
            RectangleF r = new RectangleF(1, 1, 60, 60);

            // These quality settings are set after the background fill, so they apply only to the
            // text drawn below.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            System.Drawing.StringFormat format = new System.Drawing.StringFormat();
            format.Alignment = System.Drawing.StringAlignment.Center;
            format.LineAlignment = System.Drawing.StringAlignment.Center;
            // The font family is fixed, and the size is given in points rather than pixels.
            System.Drawing.Font font = new System.Drawing.Font("微软雅黑", fontSize, System.Drawing.GraphicsUnit.Point);
            g.DrawString(displayChar, font, System.Drawing.Brushes.White, r, format);

            g.Flush();

            return BitmapToBitmapImage(b);
        }

        /// <summary>
        /// 120 by 120 version of getGroupPhoto with the same rules, using a fixed 28-point font
        /// instead of a size parameter.
        /// </summary>
        public static BitmapImage getGroupPhotoL(string displayText, string groupIdTxt)
        {
            System.Int64 groupId = 0;
            try
            {
                groupId = System.Int64.Parse(groupIdTxt);
            }
            catch (Exception ex)
            {

            }

            Bitmap b = new Bitmap(120, 120);

            System.Drawing.Color bgColor = getAvatarBGColor(groupId);

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b);
            using (System.Drawing.SolidBrush backgroundBrush = new System.Drawing.SolidBrush(bgColor))
            {
                g.FillRectangle(backgroundBrush, 0, 0, b.Width, b.Height);
            }

            if (groupId == 0 || displayText == null || displayText.Length == 0)
            {
                g.Flush();
                return BitmapToBitmapImage(b);
            }

            string displayChar;
            if (displayText.Length > 1)
            {
                displayChar = displayText.Substring(0, 2);
            }
            else
            {
                displayChar = displayText.Substring(0, 1);
            }

            RectangleF r = new RectangleF(1, 1, 120, 120);

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            System.Drawing.StringFormat format = new System.Drawing.StringFormat();
            format.Alignment = System.Drawing.StringAlignment.Center;
            format.LineAlignment = System.Drawing.StringAlignment.Center;
            System.Drawing.Font font = new System.Drawing.Font("微软雅黑", 28f, System.Drawing.GraphicsUnit.Point);
            g.DrawString(displayChar, font, System.Drawing.Brushes.White, r, format);

            g.Flush();

            return BitmapToBitmapImage(b);
        }

        /// <summary>
        /// Draws a 120 by 120 single-letter avatar for an account. The colour comes from
        /// CommonUtil.GetTxtNum(account). The letter is the first character of displayText, or of
        /// account when displayText is null or empty, drawn at size 32.
        /// </summary>
        public static BitmapImage getPhotoL(string displayText, string account)
        {
            Bitmap b = new Bitmap(120, 120);

            // The colour is chosen before the empty-account check, so even the plain square
            // returned below gets a colour from whatever GetTxtNum returns.
            System.Drawing.Color bgColor = getAvatarBGColor(CommonUtil.GetTxtNum(account));

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b);
            using (System.Drawing.SolidBrush backgroundBrush = new System.Drawing.SolidBrush(bgColor))
            {
                g.FillRectangle(backgroundBrush, 0, 0, b.Width, b.Height);
            }

            // A missing account returns only the coloured square, even when displayText is set.
            if (account == null || account.Length == 0)
            {
                g.Flush();
                return BitmapToBitmapImage(b);
            }

            if (displayText == null || displayText.Length == 0)
            {
                displayText = account;
            }

            RectangleF r = new RectangleF(1, 1, 120, 120);

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            System.Drawing.StringFormat format = new System.Drawing.StringFormat();
            format.Alignment = System.Drawing.StringAlignment.Center;
            format.LineAlignment = System.Drawing.StringAlignment.Center;
            // Only the first character is drawn, whereas the group avatars show two.
            g.DrawString(displayText.Substring(0, 1), new System.Drawing.Font("微软雅黑", 32), System.Drawing.Brushes.White, r, format);

            g.Flush();

            return BitmapToBitmapImage(b);
        }

        /// <summary>
        /// 60 by 60 counterpart of getPhotoL, with the same rules and a font size of 16.
        /// </summary>
        public static BitmapImage getPhoto(string displayText, string account)
        {
            Bitmap b = new Bitmap(60, 60);

            System.Drawing.Color bgColor = getAvatarBGColor(CommonUtil.GetTxtNum(account));

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b);
            using (System.Drawing.SolidBrush backgroundBrush = new System.Drawing.SolidBrush(bgColor))
            {
                g.FillRectangle(backgroundBrush, 0, 0, b.Width, b.Height);
            }

            if (account == null || account.Length == 0)
            {
                g.Flush();
                return BitmapToBitmapImage(b);
            }

            if (displayText == null || displayText.Length == 0)
            {
                displayText = account;
            }

            RectangleF r = new RectangleF(1, 1, 60, 60);

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            System.Drawing.StringFormat format = new System.Drawing.StringFormat();
            format.Alignment = System.Drawing.StringAlignment.Center;
            format.LineAlignment = System.Drawing.StringAlignment.Center;
            g.DrawString(displayText.Substring(0, 1), new System.Drawing.Font("微软雅黑", 16), System.Drawing.Brushes.White, r, format);

            g.Flush();

            return BitmapToBitmapImage(b);
        }

        /// <summary>
        /// Encodes the GDI+ bitmap as an in-memory BMP and decodes that as a WPF BitmapImage.
        /// OnLoad caching makes EndInit read the whole stream, so the MemoryStream can be disposed
        /// when the using block ends; Freeze lets the result cross threads. Any exception returns
        /// null, and the caller's bitmap is not disposed here.
        /// </summary>
        public static BitmapImage BitmapToBitmapImage(System.Drawing.Bitmap bitmap)
        {
            try
            {
                BitmapImage bitmapImage = new BitmapImage();
                using (MemoryStream ms = new MemoryStream())
                {
                    bitmap.Save(ms, ImageFormat.Bmp);
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = ms;
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();
                }
                bitmap = null;
                return bitmapImage;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Picks one of seven fixed background colours by index modulo 7, so the same index always
        /// gets the same colour. Example: index 15 leaves remainder 1 and selects the second entry.
        /// </summary>
        public static System.Drawing.Color getAvatarBGColor(Int64 index)
        {
            // This also serves as the fallback. C# % keeps the sign of the dividend, so a negative
            // index gives a remainder from -6 to 0, and only 0 matches a case; every other
            // negative remainder keeps this first colour.
            System.Drawing.Color bgColor = System.Drawing.ColorTranslator.FromHtml("#55c4ee");

            // The cast to int comes after the modulo, so it cannot overflow even for large Int64
            // IDs.
            int colorIndex = (int)(index % 7);
            switch (colorIndex)
            {
                case 0:
                    bgColor = System.Drawing.ColorTranslator.FromHtml("#55c4ee");
                    break;
                case 1:
                    bgColor = System.Drawing.ColorTranslator.FromHtml("#409eff");
                    break;
                case 2:
                    bgColor = System.Drawing.ColorTranslator.FromHtml("#03bcad");
                    break;
                case 3:
                    bgColor = System.Drawing.ColorTranslator.FromHtml("#f6b400");
                    break;
                case 4:
                    bgColor = System.Drawing.ColorTranslator.FromHtml("#9c8ad3");
                    break;
                case 5:
                    bgColor = System.Drawing.ColorTranslator.FromHtml("#fe5240");
                    break;
                case 6:
                    bgColor = System.Drawing.ColorTranslator.FromHtml("#af73d3");
                    break;
            }

            return bgColor;
        }

        /// <summary>
        /// Same resize and orientation pipeline as CompressImage, with the 2560-pixel cap and the
        /// caller's quality. The output goes to the system temp folder under the source's own base
        /// name with its extension replaced by .jpg.
        /// </summary>
        public static string CompressImageTempSave(string file, long quality)
        {
            if (!File.Exists(file))
            {
                return string.Empty;
            }

            // Get image format
            ImageFormat imageFormat = GetImageFormat(file);
            if (imageFormat == null)
            {
                return string.Empty;
            }

            // For write data
            ImageCodecInfo jpgEncoder = GetEncoder(imageFormat);

            Bitmap img = LoadToBitmap(file);
            if (img == null)
            {
                LogUtil.GetInstance().Debug(typeof(ImageUtil), "image file is invalid ");
                return string.Empty;
            }
            System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;

            double scale = 0;
            if (img.Width > img.Height)
            {
                scale = (float)img.Width / SCALE_MAX_SIZE;
            }
            else
            {
                scale = (float)img.Height / SCALE_MAX_SIZE;
            }

            Bitmap srcImg;
            if (scale > 1)
            {
                srcImg = new Bitmap(img, new System.Drawing.Size(System.Convert.ToInt32(img.Width / scale), System.Convert.ToInt32(img.Height / scale)));
            }
            else
            {
                srcImg = new Bitmap(img);
            }

            BitmapOrientation(srcImg, file);

            // Image write parameter
            EncoderParameters parameters = new EncoderParameters(1);
            EncoderParameter para = new EncoderParameter(encoder, quality);
            parameters.Param[0] = para;

            // Create save file

            FileInfo fi = new FileInfo(file);
            // The last dot-separated piece is taken as the extension. "photo.png" becomes
            // "photo.jpg", and if that exists the loop tries "photo1.jpg", "photo2.jpg" and so on.
            // A name with no dot has itself as the only piece, so no replacement happens and the
            // name is kept as it is.
            string[] fiarr = fi.Name.Split('.');
            string filename = fi.Name.Replace("." + fiarr[fiarr.Length - 1], ".jpg");
            int n = 0;
            // The numbering loop runs only when the temp directory exists; otherwise the save
            // below is attempted with the first name.
            if (Directory.Exists(Path.GetTempPath()))
            {
                while (File.Exists(Path.GetTempPath() + filename))
                {
                    n++;
                    filename = fi.Name.Replace("." + fiarr[fiarr.Length - 1], n.ToString() + ".jpg");
                }
            }
            // GetTempPath returns a path ending in a directory separator, so plain concatenation
            // forms the full file path.
            srcImg.Save(Path.GetTempPath() + filename, jpgEncoder, parameters);

            img.Dispose();
            srcImg.Dispose();

            // Save file and return true
            fi = new FileInfo(Path.GetTempPath() + filename);
            return fi.FullName;
        }

        /// <summary>
        /// Rotates or flips bmp in place so it matches the EXIF orientation stored in the file at
        /// oriPath. The tag is read from that file rather than from bmp, so bmp can be a resized
        /// copy. A missing tag, TopLeft, a value outside 1 to 8, or any exception leaves bmp
        /// untouched.
        /// </summary>
        public static void BitmapOrientation(System.Drawing.Bitmap bmp, string oriPath)
        {
            try
            {
                // The file is opened a second time only for its properties, and it is released
                // when the using block ends.
                using (System.Drawing.Image imgsrc = System.Drawing.Image.FromFile(oriPath))
                {
                    var index = Array.IndexOf(imgsrc.PropertyIdList, OrientationId);

                    // 如果沒有此屬性，離開
                    if (index < 0)
                        return;

                    // The first byte of the tag's value is cast to ExifOrientations and chooses
                    // the case below.
                    ExifOrientations orientation = (ExifOrientations)imgsrc.GetPropertyItem(OrientationId).Value[0];
                    switch (orientation)
                    {
                        case ExifOrientations.TopLeft:
                            return;
                        // Each case applies the clockwise GDI+ rotate-flip that turns the stored
                        // pixels upright; RightTop (6), for example, needs a 90-degree turn.
                        case ExifOrientations.RightTop:
                            bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
                            break;
                        case ExifOrientations.BottomRight:
                            bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
                            break;
                        case ExifOrientations.LeftBottom:
                            bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
                            break;
                        case ExifOrientations.LeftTop:
                            bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipX);
                            break;
                        case ExifOrientations.TopRight:
                            bmp.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipX);
                            break;
                        case ExifOrientations.RightBottom:
                            bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipX);
                            break;
                        case ExifOrientations.BottomLeft:
                            bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Makes the file at path upright in place. It reads the file's EXIF orientation, rotates
        /// or flips the pixels, deletes the tag, and saves as JPEG over the same path. Files with
        /// no tag, or with TopLeft, are not rewritten.
        /// </summary>
        public static void ImageOrientation(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                using (System.Drawing.Image imgsrc = System.Drawing.Image.FromFile(path))
                {
                    var index = Array.IndexOf(imgsrc.PropertyIdList, OrientationId);

                    // 如果沒有此屬性，離開
                    if (index < 0)
                        return;

                    ExifOrientations orientation = (ExifOrientations)imgsrc.GetPropertyItem(OrientationId).Value[0];
                    switch (orientation)
                    {
                        case ExifOrientations.TopLeft:
                            return;
                        case ExifOrientations.RightTop:
                            imgsrc.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
                            break;
                        case ExifOrientations.BottomRight:
                            imgsrc.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
                            break;
                        case ExifOrientations.LeftBottom:
                            imgsrc.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
                            break;
                        case ExifOrientations.LeftTop:
                            imgsrc.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipX);
                            break;
                        case ExifOrientations.TopRight:
                            imgsrc.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipX);
                            break;
                        case ExifOrientations.RightBottom:
                            imgsrc.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipX);
                            break;
                        case ExifOrientations.BottomLeft:
                            imgsrc.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
                            break;
                    }

                    // Removing the tag keeps a later BitmapOrientation or ImageOrientation call on
                    // this file from rotating it again.
                    imgsrc.RemovePropertyItem(OrientationId);
                    imgsrc.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a file GDI+ cannot open, falls back to CheckIsWebp, which
                // tries to decode the file as WebP and rewrite it as JPEG.
                CheckIsWebp(path);
            }
        }

        /// <summary>
        /// Decodes the whole file with the Imazen WebP decoder and overwrites it as JPEG at the
        /// same path; any exception is ignored.
        /// </summary>
        private static void CheckIsWebp(string path)
        {
            try
            {
                byte[] rawWebP = File.ReadAllBytes(path);
                Imazen.WebP.SimpleDecoder decoder = new Imazen.WebP.SimpleDecoder();
                Bitmap decodedBitmap = decoder.DecodeFromBytes(rawWebP, rawWebP.Length);
                decodedBitmap.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns the WebP-decoded bitmap, or null when reading or decoding throws. Unlike
        /// CheckIsWebp, it writes nothing.
        /// </summary>
        private static Bitmap TryLoadWebp(string path)
        {
            Bitmap decodedBitmap = null;
            try
            {
                byte[] rawWebP = File.ReadAllBytes(path);
                Imazen.WebP.SimpleDecoder decoder = new Imazen.WebP.SimpleDecoder();
                decodedBitmap = decoder.DecodeFromBytes(rawWebP, rawWebP.Length);
            }
            catch (Exception ex)
            {

            }
            return decodedBitmap;
        }

        /// <summary>
        /// Single loading point for the GDI+ paths. The Bitmap constructor handles formats GDI+
        /// knows, and any exception switches to the WebP decoder; null means neither could read the
        /// file. A bitmap loaded by GDI+ keeps the file locked until the caller disposes it.
        /// </summary>
        private static Bitmap LoadToBitmap(string path)
        {
            Bitmap img = null;
            try
            {
                img = new Bitmap(path);
            }
            catch (Exception e)
            {
                img = TryLoadWebp(path);
            }

            return img;
        }

        /// <summary>
        /// Re-encodes the image at dataPath with WPF as a JPEG at quality level 100 into savePath,
        /// scaling it so that a longer side larger than zoom becomes zoom. Returns savePath on
        /// success, and an empty string when zoom is not positive or anything throws.
        /// </summary>
        public static string CompressAndSave(string dataPath, int zoom, string savePath)
        {
            var result = "";

            // A non-positive zoom is rejected up front, which also keeps the divisions below from
            // dividing by zero.
            if (zoom <= 0)
            {
                return result;
            }

            try
            {
                // The output file is opened before decoding, so savePath may be created even if
                // the source then fails to decode.
                var fs = File.OpenWrite(savePath);

                // Uri(string) needs an absolute path or URI; a relative path throws here and the
                // result stays empty.
                var uriSource = new Uri(dataPath);
                var bitmapDecoder = BitmapDecoder.Create(uriSource, BitmapCreateOptions.None, BitmapCacheOption.None);

                var frame = bitmapDecoder.Frames.FirstOrDefault();
                double ratio = 1;

                // Example: a 3000 by 2000 frame with zoom 1000 gives ratio 3, which is inverted
                // below to one third, so the output is 1000 by about 667.
                if (frame.Width > frame.Height)
                {
                    ratio = (frame.Width / (double)zoom);
                }
                else
                {
                    ratio = (frame.Height / (double)zoom);
                }

                if (ratio > 1)
                {
                    // Inverting turns the oversize ratio into the shrink factor that
                    // ScaleTransform expects.
                    ratio = (1 / ratio);
                }

                var encoder = new JpegBitmapEncoder();
                // The scale is applied by wrapping the first frame in a TransformedBitmap; only
                // that one frame is added to the encoder.
                encoder.Frames.Add(
                BitmapFrame.Create(
                        new TransformedBitmap(bitmapDecoder.Frames[0], new ScaleTransform(ratio, ratio))));
                encoder.QualityLevel = 100;
                encoder.Save(fs);
                // The stream is closed after Save so savePath is complete and unlocked before it
                // is returned.
                fs.Close();

                encoder = null;
                bitmapDecoder = null;
                result = savePath;
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// 用于将 System.Drawing.Image 转换为 System.Windows.Media.Imaging.BitmapSource
        /// </summary>
        /// <param name="bitmap">源 Bitmap 对象</param>
        /// <returns>转换得到的 BitmapSource 对象</returns>
        public static BitmapSource ToBitmapSource(Bitmap bitmap)
        {
            // The bits are locked read-only in the bitmap's own pixel format. Every branch below
            // unlocks them right after BitmapSource.Create has read the buffer, before returning.
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);

            BitmapSource bitmapSource;

            // Both 32-bit formats are handed to WPF as Bgr32, which ignores the fourth byte. 8-bit
            // indexed images carry their palette across, and 24-bit and every other format are
            // read as Bgr24.
            switch (bitmapData.PixelFormat)
            {
                case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                    // The buffer size is stride times height; stride is the byte length of one row
                    // including padding, so this covers every row.
                    bitmapSource = BitmapSource.Create(bitmapData.Width, bitmapData.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution, System.Windows.Media.PixelFormats.Bgr32, null, bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride);
                    bitmap.UnlockBits(bitmapData);
                    return bitmapSource;
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                    // The GDI+ palette entries are copied one by one into WPF colours, keeping
                    // alpha, so each index in the pixel data still maps to the same colour.
                    ColorPalette palette = bitmap.Palette;
                    List<System.Windows.Media.Color> colorList = new List<System.Windows.Media.Color>(palette.Entries.Length);
                    foreach (System.Drawing.Color entry in palette.Entries)
                        colorList.Add(System.Windows.Media.Color.FromArgb(entry.A, entry.R, entry.G, entry.B));
                    BitmapPalette bitmapPalette = new BitmapPalette(colorList);

                    bitmapSource = BitmapSource.Create(bitmapData.Width, bitmapData.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution, System.Windows.Media.PixelFormats.Indexed8, bitmapPalette, bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride);
                    bitmap.UnlockBits(bitmapData);
                    return bitmapSource;
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                default:
                    bitmapSource = BitmapSource.Create(bitmapData.Width, bitmapData.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution, System.Windows.Media.PixelFormats.Bgr24, null, bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride);
                    bitmap.UnlockBits(bitmapData);
                    return bitmapSource;
            }
        }
    }
}
