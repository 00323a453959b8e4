/*
 * Lets a user crop a picture to a square with a circular preview: an image is loaded, drawn
 * centred on a canvas, and overlaid with a square crop frame, four corner handles and a mask with
 * a round hole. Pressing on the frame or a handle stores it in MovingObject along with the
 * pointer's offset inside it, canvas mouse moves then drag it, and releasing clears it. Handle
 * positions are the main state: the frame size, the frame clip and the mask hole are all rebuilt
 * from the top-left and bottom-right handles after each move. CropImage maps that handle rectangle
 * back to source pixels and writes a JPEG file.
 */
using LorraRex.Util;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorraRex.Component
{
    /// <summary>
    /// ImageCropControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ImageCropControl : UserControl
    {

        /// <summary>
        /// ctor
        /// </summary>
        public ImageCropControl()
        {
            InitializeComponent();
            // The frame and all four handles share the same press and release handlers, and the
            // handler tells them apart by comparing sender with MovingObject.
            cropGridBorder.PreviewMouseLeftButtonDown += MouseLeftButtonDown;
            cropGridBorder.PreviewMouseLeftButtonUp += PreviewMouseLeftButtonUp;

            leftUpArraow.PreviewMouseLeftButtonDown += MouseLeftButtonDown;
            leftUpArraow.PreviewMouseLeftButtonUp += PreviewMouseLeftButtonUp;

            leftBottomArraow.PreviewMouseLeftButtonDown += MouseLeftButtonDown;
            leftBottomArraow.PreviewMouseLeftButtonUp += PreviewMouseLeftButtonUp;

            rightUpArraow.PreviewMouseLeftButtonDown += MouseLeftButtonDown;
            rightUpArraow.PreviewMouseLeftButtonUp += PreviewMouseLeftButtonUp;

            rightBottomArraow.PreviewMouseLeftButtonDown += MouseLeftButtonDown;
            rightBottomArraow.PreviewMouseLeftButtonUp += PreviewMouseLeftButtonUp;

            // Moves are tracked on the whole canvas, not on each element, so a drag keeps going
            // when the pointer runs ahead of the grabbed element.
            DesigningCanvas.PreviewMouseMove += MouseMove;
            string tempPath = ZipUtil.GetTempPath("");
            // The directory name ends with a slash because CropImage builds file paths by plain
            // string concatenation onto TempDir.
            TempDir = Path.Combine(tempPath, "CroppedImages/");
            if(!Directory.Exists(TempDir))
            {
                Directory.CreateDirectory(TempDir);
            }
        }

        /// <summary>
        /// Pixel size of the loaded bitmap after the orientation step; CropImage divides the width
        /// by the displayed width to get its scale factor.
        /// </summary>
        double imgOriWidth;
        double imgOriHeight;

        private void SetImagePathInternal(string path)
        {
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(path);
            ImageUtil.BitmapOrientation(bitmap, path);
            imgOriWidth = bitmap.Width;
            imgOriHeight = bitmap.Height;
            sourceImage.Source = ImageUtil.ToBitmapSource(bitmap);
        }

        /// <summary>
        /// 이미지 경로 Set
        /// </summary>
        /// <param name="path"></param>
        public void SetImagePath(string path)
        {
            SetImagePathInternal(path);
            // The layout work runs on a pool thread that blocks itself for one second, then goes
            // back to the UI thread, because it reads ActualWidth and ActualHeight, which stay
            // zero until WPF has measured the new image.
            ThreadPool.QueueUserWorkItem(o =>
            {
                Thread.CurrentThread.Join(1000);
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    sourceImage.SetValue(Canvas.LeftProperty, (DesigningCanvas.ActualWidth - sourceImage.ActualWidth) / 2);
                    sourceImage.SetValue(Canvas.TopProperty, (DesigningCanvas.ActualHeight - sourceImage.ActualHeight) / 2);
                    // The frame starts as the largest square that fits the shorter side, less 4; a
                    // 400 by 300 display gives a 296 by 296 frame.
                    cropGrid.Width = Math.Min(sourceImage.ActualWidth, sourceImage.ActualHeight) - 4;
                    cropGrid.Height = cropGrid.Width;
                    // The mask covers exactly the displayed image and sits at the image's corner,
                    // so SetMaskClipPosition must convert canvas positions into image-relative
                    // ones.
                    maskGrid.Height = sourceImage.ActualHeight;
                    maskGrid.Width = sourceImage.ActualWidth;

                    double sourceImageTop = (double)sourceImage.GetValue(Canvas.TopProperty);
                    double sourceImageLeft = (double)sourceImage.GetValue(Canvas.LeftProperty);
                    // The extra 4 is the frame's span beyond cropGrid; with a 300-high image and a
                    // 296 frame the top is 0 units below the image top.
                    double cropGridTop = sourceImageTop + (sourceImage.ActualHeight - cropGrid.Height - 4) / 2;
                    double cropGridLeft = sourceImageLeft + (sourceImage.ActualWidth - cropGrid.Width - 4) / 2;

                    maskGrid.SetValue(Canvas.LeftProperty, sourceImageLeft);
                    maskGrid.SetValue(Canvas.TopProperty, sourceImageTop);
                    cropGridBorder.SetValue(Canvas.LeftProperty, cropGridLeft);
                    cropGridBorder.SetValue(Canvas.TopProperty, cropGridTop);

                    // Handles must be placed before UpdateCropeImage, which recomputes the frame's
                    // position and size from the top-left and bottom-right handles; with this
                    // layout the round trip gives the same frame back (for instance left-2 and
                    // left+286 turn back into left and 296).
                    SetArrowPositionAfterGridMove();
                    UpdateCropeImage();
                    SetMaskClipPosition();
                    DesigningCanvas.Visibility = Visibility.Visible;
                }));
            });
        }


        /// <summary>
        /// 이미지 크롭 후 File 경로를 반환합니다.
        /// </summary>
        /// <returns>File 경로</returns>
        public string CropImage()
        {
            // One factor, taken from widths, converts display units to source pixels on both axes,
            // so heights only map correctly while the image is shown at its own aspect ratio.
            double changeValue = imgOriWidth / sourceImage.ActualWidth;
            System.Windows.Media.Imaging.BitmapSource bitmapSource = (System.Windows.Media.Imaging.BitmapSource)sourceImage.Source;

            double sourceImageTop = (double)sourceImage.GetValue(Canvas.TopProperty);
            double sourceImageLeft = (double)sourceImage.GetValue(Canvas.LeftProperty);
            // Top-left handle plus 2 is the frame's own corner; bottom-right handle plus 14 is the
            // frame's far edge, so with frame width W the span measured is W + 4 display units.
            double leftUpArraowTop = (double)leftUpArraow.GetValue(Canvas.TopProperty) + 2;
            double leftUpArraowLeft = (double)leftUpArraow.GetValue(Canvas.LeftProperty) + 2;
            double rightBottomArraowTop = (double)rightBottomArraow.GetValue(Canvas.TopProperty) + 14;
            double rightBottomArraowLeft = (double)rightBottomArraow.GetValue(Canvas.LeftProperty) + 14;
            // Canvas.Left and Canvas.Top are NaN until set, so an empty string is returned when
            // the image or the top-left handle has not been placed yet, for example before
            // SetImagePath's delayed callback has run.
            if (double.IsNaN(sourceImageTop) || double.IsNaN(sourceImageLeft) || double.IsNaN(leftUpArraowLeft) || double.IsNaN(leftUpArraowTop))
            {
                return "";
            }
            int width = (int)((rightBottomArraowLeft - leftUpArraowLeft) * changeValue);
            int height = (int)((rightBottomArraowTop - leftUpArraowTop) * changeValue);

            // Keeps the crop inside the bitmap, since CroppedBitmap rejects a rectangle past its
            // edge: with PixelWidth 1000, x 600 and width 450, the width becomes 400.
            if(bitmapSource.PixelWidth < width + (int)((leftUpArraowLeft - sourceImageLeft) * changeValue))
            {
                width = bitmapSource.PixelWidth - (int)((leftUpArraowLeft - sourceImageLeft) * changeValue);
            }
            if(bitmapSource.PixelHeight < height + (int)((leftUpArraowTop - sourceImageTop) * changeValue))
            {
                height = bitmapSource.PixelHeight - (int)((leftUpArraowTop - sourceImageTop) * changeValue);
            }
            System.Windows.Int32Rect rect = new System.Windows.Int32Rect(
                (int)((leftUpArraowLeft - sourceImageLeft) * changeValue),
                (int)((leftUpArraowTop - sourceImageTop) * changeValue),
                width,
                height);

            System.Windows.Media.Imaging.CroppedBitmap croppedBitmap = new System.Windows.Media.Imaging.CroppedBitmap(bitmapSource, rect);
            System.Windows.Media.Imaging.JpegBitmapEncoder imageEncoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();

            // A new GUID per call gives each crop its own file, and FileMode.Create overwrites if
            // that name already exists.
            Guid guid = Guid.NewGuid();
            string path = TempDir + guid.ToString() + ".jpg";
            imageEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(croppedBitmap));
            using (FileStream file = new FileStream(path, FileMode.Create))
            {
                imageEncoder.Save(file);
            }
            return path;
        }
        string TempDir;
        #region Overrides
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
        }
        #endregion


        #region EventHandlers

        /// <summary>
        /// Pointer position inside the grabbed element when it was pressed; MouseMove subtracts it
        /// so the element keeps the same point under the cursor instead of jumping its corner to
        /// the pointer.
        /// </summary>
        double FirstXPos = 0;
        double FirstYPos = 0;
        double FirstArrowXPos = 0;
        double FirstArrowYPos = 0;
        /// <summary>
        /// Places the handles around the frame's current corner: top-left 2 units up and left, the
        /// others offset by the frame size less 10, which is the layout UpdateCropeImage and
        /// CropImage expect.
        /// </summary>
        private void SetArrowPositionAfterGridMove()
        {
            var top = (double)cropGridBorder.GetValue(Canvas.TopProperty);
            var left = (double)cropGridBorder.GetValue(Canvas.LeftProperty);
            leftUpArraow.SetValue(Canvas.LeftProperty, left - 2);
            leftUpArraow.SetValue(Canvas.TopProperty, top - 2);
            leftBottomArraow.SetValue(Canvas.LeftProperty, left - 2);
            leftBottomArraow.SetValue(Canvas.TopProperty, top + cropGrid.Height - 10);
            rightUpArraow.SetValue(Canvas.LeftProperty, left + cropGrid.Width - 10);
            rightUpArraow.SetValue(Canvas.TopProperty, top - 2);
            rightBottomArraow.SetValue(Canvas.LeftProperty, left + cropGrid.Width - 10);
            rightBottomArraow.SetValue(Canvas.TopProperty, top + cropGrid.Height - 10);
        }

        /// <summary>
        /// After one corner is dragged, the two neighbouring corners are lined up with it, the
        /// vertical neighbour on its Left and the horizontal one on its Top, while the opposite
        /// corner stays put as the anchor of the resize.
        /// </summary>
        private void SetArrowPositionAfterArrowMove()
        {
            if (MovingObject == leftUpArraow)
            {
                var sameTop = (double)leftUpArraow.GetValue(Canvas.TopProperty);
                var sameLeft = (double)leftUpArraow.GetValue(Canvas.LeftProperty);
                leftBottomArraow.SetValue(Canvas.LeftProperty, sameLeft);
                rightUpArraow.SetValue(Canvas.TopProperty, sameTop);
            }
            else if (MovingObject == rightUpArraow)
            {
                var sameTop = (double)rightUpArraow.GetValue(Canvas.TopProperty);
                var sameLeft = (double)rightUpArraow.GetValue(Canvas.LeftProperty);
                rightBottomArraow.SetValue(Canvas.LeftProperty, sameLeft);
                leftUpArraow.SetValue(Canvas.TopProperty, sameTop);
            }
            else if (MovingObject == leftBottomArraow)
            {
                var sameTop = (double)leftBottomArraow.GetValue(Canvas.TopProperty);
                var sameLeft = (double)leftBottomArraow.GetValue(Canvas.LeftProperty);
                rightBottomArraow.SetValue(Canvas.TopProperty, sameTop);
                leftUpArraow.SetValue(Canvas.LeftProperty, sameLeft);
            }
            else if (MovingObject == rightBottomArraow)
            {
                var sameTop = (double)rightBottomArraow.GetValue(Canvas.TopProperty);
                var sameLeft = (double)rightBottomArraow.GetValue(Canvas.LeftProperty);
                rightUpArraow.SetValue(Canvas.LeftProperty, sameLeft);
                leftBottomArraow.SetValue(Canvas.TopProperty, sameTop);
            }
        }
        /// <summary>
        /// The frame or handle being dragged, set on press and cleared on release; null means mouse
        /// moves are ignored.
        /// </summary>
        object MovingObject = null;
        private void PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MovingObject = null;
        }
        private void MouseMove(object sender, MouseEventArgs e)
        {
            if(MovingObject == null)
            {
                return;
            }
            // Checking the button again stops a drag when the release happened outside the element
            // and never reached PreviewMouseLeftButtonUp.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                
                double sourceImageTop = (double)sourceImage.GetValue(Canvas.TopProperty);
                double sourceImageLeft = (double)sourceImage.GetValue(Canvas.LeftProperty);
                // Target position is the pointer inside the element's parent minus the grab
                // offset, so it is in the same coordinates as Canvas.Left and Canvas.Top.
                double nextLeft = e.GetPosition(((MovingObject as System.Windows.FrameworkElement).Parent as FrameworkElement)).X - FirstXPos;
                double nextTop = e.GetPosition(((MovingObject as System.Windows.FrameworkElement).Parent as FrameworkElement)).Y - FirstYPos;

                // Dragging the frame moves it without resizing, clamped so its full extent
                // (cropGrid plus 4) stays inside the image; only the handles and mask follow, and
                // UpdateCropeImage is not needed.
                if (MovingObject == cropGridBorder)
                {
                    if (nextLeft < sourceImageLeft)
                    {
                        nextLeft = sourceImageLeft;
                    }
                    if (nextTop < sourceImageTop)
                    {
                        nextTop = sourceImageTop;
                    }
                    if(nextLeft + cropGrid.Width + 4 > sourceImageLeft + sourceImage.ActualWidth)
                    {
                        nextLeft = sourceImageLeft + sourceImage.ActualWidth - cropGrid.Width - 4;
                    }
                    if(nextTop + cropGrid.Height + 4 > sourceImageTop + sourceImage.ActualHeight)
                    {
                        nextTop = sourceImageTop + sourceImage.ActualHeight - cropGrid.Height - 4;
                    }

                    (MovingObject as FrameworkElement).SetValue(Canvas.LeftProperty, nextLeft);
                    (MovingObject as FrameworkElement).SetValue(Canvas.TopProperty, nextTop);

                    SetArrowPositionAfterGridMove();
                    SetMaskClipPosition();
                }
                else if (MovingObject == leftUpArraow)
                {
                    var RightUpArraowLeft = (double)rightUpArraow.GetValue(Canvas.LeftProperty);
                    var LeftBottomArraowTop = (double)leftBottomArraow.GetValue(Canvas.TopProperty);
                    // Limits the handle to 2 units outside the image and to at least one handle
                    // width before its neighbours, so the corner can't cross the opposite side.
                    if(nextLeft < sourceImageLeft - 2)
                    {
                        nextLeft = sourceImageLeft - 2;
                    }
                    if(nextTop < sourceImageTop - 2)
                    {
                        nextTop = sourceImageTop - 2;
                    }
                    if(nextLeft + leftUpArraow.ActualWidth > RightUpArraowLeft)
                    {
                        nextLeft = RightUpArraowLeft - leftUpArraow.ActualWidth;
                    }
                    if (nextTop + leftUpArraow.ActualWidth > LeftBottomArraowTop)
                    {
                        nextTop = LeftBottomArraowTop - leftUpArraow.ActualWidth;
                    }
                    // The frame stays square: the larger of the two distances to the fixed
                    // bottom-right handle becomes the side, and both Left and Top are set that far
                    // from it.
                    double diff = Math.Max(Math.Abs(nextLeft - (double)rightBottomArraow.GetValue(Canvas.LeftProperty)), Math.Abs(nextTop - (double)rightBottomArraow.GetValue(Canvas.TopProperty)));
                    double gap = 0;
                    // gap is the overshoot past the image's left or top edge (negative), keeping
                    // the larger one; subtracting it from both axes pulls the corner back in and
                    // keeps it square. With anchor Left 300, image left 50 and diff 260, gap is -8
                    // and Left becomes 48, 2 units outside the image.
                    if ((double)rightBottomArraow.GetValue(Canvas.LeftProperty) - diff - sourceImageLeft + 2 < 0)
                    {
                        gap = (double)rightBottomArraow.GetValue(Canvas.LeftProperty) - diff - sourceImageLeft + 2;
                    }
                    if((double)rightBottomArraow.GetValue(Canvas.TopProperty) - diff - sourceImageTop + 2 < 0)
                    {
                        if (Math.Abs((double)rightBottomArraow.GetValue(Canvas.TopProperty) - diff - sourceImageTop + 2) > Math.Abs(gap))
                        {
                            gap = (double)rightBottomArraow.GetValue(Canvas.TopProperty) - diff - sourceImageTop + 2;
                        }
                    }
                    (MovingObject as FrameworkElement).SetValue(Canvas.LeftProperty, (double) rightBottomArraow.GetValue(Canvas.LeftProperty) - diff - gap);
                    (MovingObject as FrameworkElement).SetValue(Canvas.TopProperty, (double)rightBottomArraow.GetValue(Canvas.TopProperty) - diff - gap);
                    SetArrowPositionAfterArrowMove();
                    UpdateCropeImage();
                    SetMaskClipPosition();
                }
                else if (MovingObject == rightUpArraow)
                {
                    var LeftUpArraowLeft = (double)leftUpArraow.GetValue(Canvas.LeftProperty);
                    var LeftBottomArraowTop = (double)leftBottomArraow.GetValue(Canvas.TopProperty);
                    if (nextLeft < LeftUpArraowLeft + leftUpArraow.ActualWidth)
                    {
                        nextLeft = LeftUpArraowLeft + leftUpArraow.ActualWidth;
                    }
                    if (nextTop < sourceImageTop - 14)
                    {
                        nextTop = sourceImageTop - 14;
                    }
                    if (nextLeft + 2 > sourceImageLeft + sourceImage.ActualWidth)
                    {
                        nextLeft = sourceImageLeft + sourceImage.ActualWidth + 2;
                    }
                    if (nextTop + leftUpArraow.ActualWidth > LeftBottomArraowTop)
                    {
                        nextTop = LeftBottomArraowTop - leftUpArraow.ActualWidth;
                    }
                    // Same squaring as the top-left case, anchored on the bottom-left handle: Left
                    // grows by diff and Top shrinks by diff.
                    double diff = Math.Max(Math.Abs(nextLeft - (double)leftBottomArraow.GetValue(Canvas.LeftProperty)), Math.Abs(nextTop - (double)leftBottomArraow.GetValue(Canvas.TopProperty)));
                    double gap = 0;
                    // A positive gap means overshoot past the right edge, a negative one overshoot
                    // past the top; the ternaries below turn either into a pull of the gap's size
                    // to the left and down, so the square shrinks evenly. With anchor Left 100,
                    // diff 300 and image right edge 400, gap is 14 and Left becomes 386.
                    if ((double)leftBottomArraow.GetValue(Canvas.LeftProperty) + diff + 14 > sourceImageLeft + sourceImage.ActualWidth)
                    {
                        gap = (double)leftBottomArraow.GetValue(Canvas.LeftProperty) + diff + 14 - (sourceImageLeft + sourceImage.ActualWidth);
                    }
                    if ((double)leftBottomArraow.GetValue(Canvas.TopProperty) - diff + 2 < sourceImageTop)
                    {
                        if (Math.Abs((double)leftBottomArraow.GetValue(Canvas.TopProperty) - diff + 2 - sourceImageTop) > Math.Abs(gap))
                        {
                            gap = (double)leftBottomArraow.GetValue(Canvas.TopProperty) - diff + 2 - sourceImageTop;
                        }
                    }
                    (MovingObject as FrameworkElement).SetValue(Canvas.LeftProperty, (double)leftBottomArraow.GetValue(Canvas.LeftProperty) + diff + (gap > 0 ? -gap : gap));
                    (MovingObject as FrameworkElement).SetValue(Canvas.TopProperty, (double)leftBottomArraow.GetValue(Canvas.TopProperty) - diff + (gap < 0 ? -gap : gap));
                    SetArrowPositionAfterArrowMove();
                    UpdateCropeImage();
                    SetMaskClipPosition();
                }
                else if (MovingObject == leftBottomArraow)
                {
                    var RightBottomArraowLeft = (double)rightBottomArraow.GetValue(Canvas.LeftProperty);
                    var LeftUpArraowTop = (double)leftUpArraow.GetValue(Canvas.TopProperty);
                    if (nextTop < LeftUpArraowTop + leftUpArraow.ActualWidth)
                    {
                        nextTop = LeftUpArraowTop + leftUpArraow.ActualWidth;
                    }
                    if (nextLeft + leftUpArraow.ActualWidth > RightBottomArraowLeft)
                    {
                        nextLeft = RightBottomArraowLeft - leftUpArraow.ActualWidth;
                    }
                    if (nextTop - 2 > sourceImageTop + sourceImage.ActualHeight)
                    {
                        nextTop = sourceImageTop + sourceImage.ActualHeight + 2;
                    }
                    if (nextLeft + 14 < sourceImageLeft - sourceImage.ActualWidth)
                    {
                        nextLeft = sourceImageLeft - sourceImage.ActualWidth - 14;
                    }
                    // Squaring anchored on the top-right handle: Left shrinks by diff and Top
                    // grows by diff.
                    double diff = Math.Max(Math.Abs(nextLeft - (double)rightUpArraow.GetValue(Canvas.LeftProperty)), Math.Abs(nextTop - (double)rightUpArraow.GetValue(Canvas.TopProperty)));
                    double gap = 0;
                    // gap keeps the larger overshoot, past the left edge or below the bottom, and
                    // the ternaries below turn it into a pull of that size to the right and up.
                    if ((double)rightUpArraow.GetValue(Canvas.LeftProperty) - diff - sourceImageLeft - 2 < 0)
                    {
                        gap = (double)rightUpArraow.GetValue(Canvas.LeftProperty) - diff - sourceImageLeft + 2;
                    }
                    if ((double)rightUpArraow.GetValue(Canvas.TopProperty) + diff - sourceImageTop + 14 > sourceImage.ActualHeight)
                    {
                        if (Math.Abs((double)rightUpArraow.GetValue(Canvas.TopProperty) + diff - sourceImageTop + 14 - sourceImage.ActualHeight) > Math.Abs(gap))
                        {
                            gap = (double)rightUpArraow.GetValue(Canvas.TopProperty) + diff - sourceImageTop + 14 - sourceImage.ActualHeight;
                        }
                    }
                    (MovingObject as FrameworkElement).SetValue(Canvas.LeftProperty, (double)rightUpArraow.GetValue(Canvas.LeftProperty) - diff - (gap > 0 ? -gap : gap));
                    (MovingObject as FrameworkElement).SetValue(Canvas.TopProperty, (double)rightUpArraow.GetValue(Canvas.TopProperty) + diff - (gap < 0 ? -gap : gap));
                    // Neighbours are lined up before UpdateCropeImage and the mask run, because
                    // those read the corner handles to size the frame and place the hole.
                    SetArrowPositionAfterArrowMove();
                    UpdateCropeImage();
                    SetMaskClipPosition();
                }
                else if (MovingObject == rightBottomArraow)
                {
                    var LeftUpArraowLeft = (double)leftUpArraow.GetValue(Canvas.LeftProperty);
                    var LeftUpArraowTop = (double)leftUpArraow.GetValue(Canvas.TopProperty);
                    if (nextLeft < LeftUpArraowLeft + leftUpArraow.ActualWidth)
                    {
                        nextLeft = LeftUpArraowLeft + leftUpArraow.ActualWidth;
                    }
                    if (nextTop < LeftUpArraowTop + leftUpArraow.ActualWidth)
                    {
                        nextTop = LeftUpArraowTop + leftUpArraow.ActualWidth;
                    }
                    if (nextLeft + 14 > sourceImageLeft + sourceImage.ActualWidth)
                    {
                        nextLeft = sourceImageLeft + sourceImage.ActualWidth - 14;
                    }
                    if (nextTop + 14 > sourceImageTop + sourceImage.ActualHeight)
                    {
                        nextTop = sourceImageTop + sourceImage.ActualHeight - 14;
                    }

                    // Squaring anchored on the top-left handle: both coordinates become that
                    // handle's plus diff.
                    double diff = Math.Max(Math.Abs(nextLeft - (double)leftUpArraow.GetValue(Canvas.LeftProperty)), Math.Abs(nextTop - (double)leftUpArraow.GetValue(Canvas.TopProperty)));
                    double gap = 0;
                    // gap keeps the larger overshoot past the right or bottom edge, and the
                    // ternaries below take its size off both axes. With top-left Left 50, image
                    // left 48, image width 300 and diff 290, gap is 6, Left becomes 334, and the
                    // handle's far side (plus 14) lands on the image edge at 348.
                    if ((double)leftUpArraow.GetValue(Canvas.LeftProperty) + diff + 14 - sourceImageLeft - sourceImage.ActualWidth > 0)
                    {
                        gap = (double)leftUpArraow.GetValue(Canvas.LeftProperty) + diff - sourceImageLeft + 14 - sourceImage.ActualWidth;
                    }
                    if ((double)leftUpArraow.GetValue(Canvas.TopProperty) + diff - sourceImageTop + 14 > sourceImage.ActualHeight)
                    {
                        if (Math.Abs((double)leftUpArraow.GetValue(Canvas.TopProperty) + diff - sourceImageTop + 14 - sourceImage.ActualHeight) > Math.Abs(gap))
                        {
                            gap = (double)leftUpArraow.GetValue(Canvas.TopProperty) + diff - sourceImageTop + 14 - sourceImage.ActualHeight;
                        }
                    }
                    (MovingObject as FrameworkElement).SetValue(Canvas.LeftProperty, (double)leftUpArraow.GetValue(Canvas.LeftProperty) + diff + (gap > 0 ? -gap : gap));
                    (MovingObject as FrameworkElement).SetValue(Canvas.TopProperty, (double)leftUpArraow.GetValue(Canvas.TopProperty) + diff - (gap < 0 ? -gap : gap));
                    SetArrowPositionAfterArrowMove();
                    UpdateCropeImage();
                    SetMaskClipPosition();
                }
                
            }
        }
        /// <summary>
        /// Rebuilds the frame from the top-left and bottom-right handles: corner at top-left plus
        /// 2, size at their distance plus 8, which gives back W for handles placed by
        /// SetArrowPositionAfterGridMove (W - 8 + 8).
        /// </summary>
        private void UpdateCropeImage()
        {
            cropGridBorder.SetValue(Canvas.TopProperty, (double)leftUpArraow.GetValue(Canvas.TopProperty) + 2);
            cropGridBorder.SetValue(Canvas.LeftProperty, (double)leftUpArraow.GetValue(Canvas.LeftProperty) + 2);
            cropGrid.Width = (double)rightBottomArraow.GetValue(Canvas.LeftProperty) - (double)leftUpArraow.GetValue(Canvas.LeftProperty) + 8;
            cropGrid.Height = (double)rightBottomArraow.GetValue(Canvas.TopProperty) - (double)leftUpArraow.GetValue(Canvas.TopProperty) + 8;
            var rectangle = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, cropGrid.Width, cropGrid.Height));
            
            // The ellipse is inscribed in the frame and Exclude takes it out of the rectangle, so
            // only the frame's corners outside the circle are drawn.
            var ellipse = new System.Windows.Media.EllipseGeometry(new Point((cropGrid.Width) / 2, (cropGrid.Height) / 2), (cropGrid.Width) / 2, (cropGrid.Height) / 2);
            var combined = new System.Windows.Media.CombinedGeometry(System.Windows.Media.GeometryCombineMode.Exclude, rectangle, ellipse);
            cropGrid.Clip = combined;
        }

        /// <summary>
        /// Cuts a round hole in the mask over the crop circle; positions are turned into
        /// image-relative ones because the mask sits at the image's top-left corner.
        /// </summary>
        private void SetMaskClipPosition()
        {
            double sourceImageTop = (double)sourceImage.GetValue(Canvas.TopProperty);
            double sourceImageLeft = (double)sourceImage.GetValue(Canvas.LeftProperty);
            double cropGridTop = (double)cropGridBorder.GetValue(Canvas.TopProperty) + 2;
            double cropGridLeft = (double)cropGridBorder.GetValue(Canvas.LeftProperty) + 2;
            // Only the width sets the radius, so the hole matches the frame only while the frame
            // is square, which the squaring in MouseMove and the square start in SetImagePath
            // keep.
            double gridRadius = cropGrid.Width / 2;
            // The clip rectangle has a fixed size of 495 units from the mask's corner, so any part
            // of the mask beyond it is not drawn.
            var rectangle = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 495, 495));

            var ellipse = new System.Windows.Media.EllipseGeometry(new Point(cropGridLeft + gridRadius - sourceImageLeft, cropGridTop + gridRadius - sourceImageTop), gridRadius, gridRadius);
            var combined = new System.Windows.Media.CombinedGeometry(System.Windows.Media.GeometryCombineMode.Exclude, rectangle, ellipse);
            maskGrid.Clip = combined;
        }

        /// <summary>
        /// Records the grab offset inside the pressed element, a Border for the frame and an Image
        /// for a handle, then sets it as MovingObject; a sender of another type becomes
        /// MovingObject but keeps the previous grab offset.
        /// </summary>
        private void MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border)
            {
                
                FirstXPos = e.GetPosition(sender as Border).X;
                FirstYPos = e.GetPosition(sender as Border).Y;
                FirstArrowXPos = e.GetPosition((sender as Border).Parent as Control).X - FirstXPos;
                FirstArrowYPos = e.GetPosition((sender as Border).Parent as Control).Y - FirstYPos;
            }
            else if (sender is Image)
            {
                
                FirstXPos = e.GetPosition((sender as Image)).X;
                FirstYPos = e.GetPosition((sender as Image)).Y;
                FirstArrowXPos = e.GetPosition((sender as Image).Parent as Control).X - FirstXPos;
                FirstArrowYPos = e.GetPosition((sender as Image).Parent as Control).Y - FirstYPos;
            }
            MovingObject = sender;
        }
        #endregion
    }
}
