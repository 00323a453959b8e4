/*
 * Carries a captured screen image to event handlers as a BitmapSource, which only the constructor
 * sets.
 */
using System;
using System.Windows.Media.Imaging;

namespace SelraNor
{
    public class ScreenCaputredEventArgs : EventArgs
    {
        public ScreenCaputredEventArgs(BitmapSource bmp)
        {
            this.Bmp = bmp;
        }
        public BitmapSource Bmp
        {
            get; private set;
        }
    }
}
