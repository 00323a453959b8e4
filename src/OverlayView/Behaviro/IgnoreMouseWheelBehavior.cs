/*
 * Handles the tunnelling `PreviewMouseWheel` on the attached element so descendants never get the
 * wheel. It then re-raises `MouseWheel` from the element so its ancestors still receive it.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Input;

namespace LorraRex.OverlayView.Behaviro
{
    public sealed class IgnoreMouseWheelBehavior : Behavior<UIElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            base.AssociatedObject.PreviewMouseWheel += AssociatedObjectPreviewMouseWheel;
        }

        protected override void OnDetaching()
        {
            base.AssociatedObject.PreviewMouseWheel -= AssociatedObjectPreviewMouseWheel;
            base.OnDetaching();
        }

        private void AssociatedObjectPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            // Delta is copied unchanged, so a notch of 120 reaches the ancestors as 120.
            MouseWheelEventArgs eventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta){RoutedEvent = UIElement.MouseWheelEvent};
            base.AssociatedObject.RaiseEvent(eventArgs);
        }
    }
}
