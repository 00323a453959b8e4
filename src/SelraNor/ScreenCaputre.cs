using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SelraNor
{
    /// <summary>
    /// Screen capture: shows a mask over the whole screen, the user drags the region to take;
    /// ScreenCaputred hands the region's image, ScreenCaputreCancelled tells of Esc, a right click or the time-out.
    /// </summary>
    public class ScreenCaputre
    {
        private MaskWindow mask;
        private Window hiddenWindow;

        public event EventHandler<ScreenCaputredEventArgs> ScreenCaputred;
        public event EventHandler<EventArgs> ScreenCaputreCancelled;

        /// <param name="timeOutSeconds">the capture is cancelled after this time</param>
        /// <param name="defaultSize">region taken on a plain click (the last region's size)</param>
        /// <param name="owner">the control that asked for the capture</param>
        /// <param name="hiddenWindow">a window hidden for the capture, shown again when it ends (may be null)</param>
        public void StartCaputre(int timeOutSeconds, Size? defaultSize, FrameworkElement owner, Window hiddenWindow)
        {
            if (mask != null)
            {
                return;
            }
            this.hiddenWindow = hiddenWindow;
            mask = new MaskWindow(this, timeOutSeconds, defaultSize);
            mask.Show();
            mask.Activate();
        }

        internal void OnScreenCaputred(BitmapSource caputredBmp)
        {
            Finish();
            ScreenCaputred?.Invoke(this, new ScreenCaputredEventArgs(caputredBmp));
        }

        internal void OnScreenCaputreCancelled()
        {
            Finish();
            ScreenCaputreCancelled?.Invoke(this, EventArgs.Empty);
        }

        private void Finish()
        {
            mask = null;
            if (hiddenWindow != null)
            {
                hiddenWindow.Show();
                hiddenWindow = null;
            }
        }
    }
}
