/*
 * A single shared drawing window: GetInstance makes it when none is open, and OnClosed clears it
 * so the next call builds a fresh one. The caller sets the picture with SetCanvasBG before showing
 * the window. Tool buttons and toolbar events mostly just switch the ink canvas's mode.
 * PostToChatBox, RepostPic, SendPicture and ErrCancel take the outcome of a save and close the
 * window. TempUrl and onPicture are the state they share: both are reset by SetCanvasBG, and
 * onPicture gets the path unless OnlyReturnUrl holds.
 */
using LorraRex.Util;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelraNor
{
    /// <summary>
    /// The drawing window: a picture (a file or a captured image) under a LetsInkCanvas to draw on (pen, square, text,
    /// eraser, undo/redo); OK saves the drawing to a file (TempUrl), Copy puts it on the clipboard, Save asks where to save it.
    /// </summary>
    public partial class DrawCanvas : Window
    {
        /// <summary>
        /// Cleared in OnClosed because a closed WPF window cannot be shown again.
        /// </summary>
        private static DrawCanvas instance;

        private readonly DrawCanvasViewModel viewModel;
        private Action<string> onPicture;

        /// <summary>Saved drawing after OK; empty when cancelled.</summary>
        public string TempUrl { get; private set; } = "";

        /// <summary>OK only hands back the saved file's path (TempUrl) to the caller.</summary>
        public bool OnlyReturnUrl { get; private set; }

        public static DrawCanvas GetInstance()
        {
            if (instance == null)
            {
                instance = new DrawCanvas();
            }
            return instance;
        }

        private DrawCanvas()
        {
            InitializeComponent();
            viewModel = new DrawCanvasViewModel();
            DataContext = viewModel;
            inkCanvas.Owner = this;

            // OK, Copy and Repost only pass a mode to the canvas; Save instead opens a dialog
            // here.
            toolBar.DrawHandler += (s, e) => inkCanvas.SetMode(LetsInkCanvas.DrawType.DrawAPen);
            toolBar.CancelHandler += (s, e) => Cancel();
            toolBar.OkHandler += (s, e) => inkCanvas.SetMode(LetsInkCanvas.DrawType.OK);
            toolBar.CopyHandler += (s, e) => inkCanvas.SetMode(LetsInkCanvas.DrawType.Copy);
            toolBar.RepostHandler += (s, e) => inkCanvas.SetMode(LetsInkCanvas.DrawType.Repost);
            toolBar.SaveHandler += (s, e) => SaveAs();
        }

        /// <summary>
        /// Sets the picture to draw on: the file at imagePath, else image. onPicture gets the saved file when the
        /// drawing is posted (OK, unless onlyReturnUrl) or sent.
        /// </summary>
        public void SetCanvasBG(string imagePath, BitmapSource image, Action<string> onPicture, bool onlyReturnUrl)
        {
            // Reset first so a reused window does not hand out the previous session's path or
            // callback.
            TempUrl = "";
            OnlyReturnUrl = onlyReturnUrl;
            this.onPicture = onPicture;
            // ResetCanvas runs only once the canvas has loaded, so a freshly made window skips it.
            if (inkCanvas.IsLoaded)
            {
                inkCanvas.ResetCanvas();
            }
            // Both originals are cleared so that at most one is set below: OriBmp for a file,
            // OriSource for a passed image.
            inkCanvas.OriBmp = null;
            inkCanvas.OriSource = null;

            BitmapSource source = image;
            // A readable file wins over image when both are given; a missing path falls back to
            // image.
            if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file at EndInit, so the file is not kept open; Freeze
                // makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                inkCanvas.OriBmp = bitmap;
                source = bitmap;
            }
            else if (image != null)
            {
                inkCanvas.OriSource = image;
            }
            // With neither a file nor an image, the canvas keeps no background and its mode is not
            // set.
            if (source == null)
            {
                return;
            }
            inkCanvas.BitSource = source;
            // Width and Height are device-independent units, so a 192-pixel image at 192 DPI sizes
            // the canvas to 96.
            inkCanvas.Width = source.Width;
            inkCanvas.Height = source.Height;
            inkCanvas.Background = new ImageBrush(source);
            inkCanvas.SetMode(LetsInkCanvas.DrawType.DrawAPen);
        }

        public void SetTitle(string title)
        {
            viewModel.WindowTitle = title;
        }

        /// <summary>OK: the drawing is saved at path.</summary>
        public void PostToChatBox(string path)
        {
            // Set before Close so a caller reading TempUrl after the window closes sees the saved
            // path.
            TempUrl = path;
            if (!OnlyReturnUrl)
            {
                onPicture?.Invoke(path);
            }
            Close();
        }

        /// <summary>Repost: the saved drawing goes to the clipboard.</summary>
        public void RepostPic(string path)
        {
            // A failure to load the file or set the clipboard is only logged; the window still
            // closes and TempUrl stays empty.
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                Clipboard.SetImage(bitmap);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DrawCanvas), "RepostPic " + ex.Message);
            }
            Close();
        }

        /// <summary>The saved drawing is shared to the chat.</summary>
        public void SendPicture(string path)
        {
            // Unlike PostToChatBox, this hands the path to onPicture even when OnlyReturnUrl is
            // set.
            TempUrl = path;
            onPicture?.Invoke(path);
            Close();
        }

        /// <summary>Drawing failed: nothing is handed back.</summary>
        public void ErrCancel()
        {
            Cancel();
        }

        private void Cancel()
        {
            TempUrl = "";
            Close();
        }

        private void SaveAs()
        {
            // The suggested name is the current local time to the second, with a .png extension.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png",
                Filter = "PNG|*.png",
                DefaultExt = ".png",
            };
            // ShowDialog returns a nullable bool; only true saves, and the window stays open
            // either way.
            if (dialog.ShowDialog(this) == true)
            {
                inkCanvas.SavePic(dialog.FileName);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Only the shared window clears the static field, so closing another instance leaves
            // it intact.
            if (instance == this)
            {
                instance = null;
            }
        }

        private void BtnPen_Click(object sender, RoutedEventArgs e)
        {
            inkCanvas.SetMode(LetsInkCanvas.DrawType.DrawAPen);
        }

        private void BtnSquare_Click(object sender, RoutedEventArgs e)
        {
            inkCanvas.SetMode(LetsInkCanvas.DrawType.DrawASquare);
        }

        private void BtnWord_Click(object sender, RoutedEventArgs e)
        {
            inkCanvas.SetMode(LetsInkCanvas.DrawType.DrawAWord);
        }

        private void BtnEraser_Click(object sender, RoutedEventArgs e)
        {
            inkCanvas.SetMode(LetsInkCanvas.DrawType.Eraser);
        }

        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            inkCanvas.SetMode(LetsInkCanvas.DrawType.Undo);
        }

        private void BtnRedo_Click(object sender, RoutedEventArgs e)
        {
            inkCanvas.SetMode(LetsInkCanvas.DrawType.Redo);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marked handled so the key goes no further; Escape then acts like Cancel and
                // leaves TempUrl empty.
                e.Handled = true;
                Cancel();
            }
        }
    }
}
