/*
 * Window border edges and corners, numbered upward from 0xF001, so Right is 0xF002 and BottomRight
 * 0xF008.
 */
using System.Windows;
using System.Windows.Controls;

namespace Boggle.Client
{
    public enum BorderPosition
    {
        Left = 0xF001,
        Right,
        Top,
        TopLeft,
        TopRight,
        Bottom,
        BottomLeft,
        BottomRight
    }
}
