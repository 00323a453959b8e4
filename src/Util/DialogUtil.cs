/*
 * Walks up the WPF visual tree from an element to the Window that contains it. If the element is
 * itself a Window, it is returned as is.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Windows;
using System.Windows.Media;

namespace LorraRex.Util
{
    internal class DialogUtil
    {
        public static Window FindOwnerWindow(DependencyObject view)
        {
            DependencyObject parent = view;
            // Each step asks VisualTreeHelper for the visual parent. An element not attached to a
            // tree, or with no Window above it, reaches null and throws here.
            while(!(parent is Window))
            {
                parent = VisualTreeHelper.GetParent(parent);
                if (parent == null) throw new Exception(__Internals.dbzi.ro9grkz0("", "", 4, 32));
            }
            if (parent == null)
            {
                throw new InvalidOperationException(__Internals.dbzi.ro9grkz0("", "", 5, 38));
            }
            return (Window)parent;
        }
    }
}
