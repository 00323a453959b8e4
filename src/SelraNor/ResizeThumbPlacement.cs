/*
 * Where a resize handle sits on an element: four corners and four edge midpoints, with None first
 * so its value is zero.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;


namespace SelraNor
{
    enum ResizeThumbPlacement
    {
        None,
        LeftTop,
        TopCenter,
        RightTop,
        RightCenter,
        RightBottom,
        BottomCenter,
        LeftBottom,
        LeftCenter
    }

}
