/*
 * Stops the tunnelling wheel and left-button-down events on the attached element. It then raises
 * the bubbling `MouseWheel` and `MouseLeftButtonDown` events from the element itself, so
 * descendants miss these inputs but ancestors still get them.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Input;

namespace LorraRex.OverlayView.Behaviro
{
    public sealed class IgnoreMouseLeftButtonDownAndWheelBehavior : Behavior<UIElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            base.AssociatedObject.PreviewMouseWheel += AssociatedObjectPreviewMouseWheel;
            base.AssociatedObject.PreviewMouseLeftButtonDown += AssociatedObjectPreviewMouseLeftButtonDown;
        }

        protected override void OnDetaching()
        {
            // Unsubscribes before calling `base.OnDetaching`, while `AssociatedObject` is still
            // set.
            base.AssociatedObject.PreviewMouseWheel -= AssociatedObjectPreviewMouseWheel;
            base.AssociatedObject.PreviewMouseLeftButtonDown -= AssociatedObjectPreviewMouseLeftButtonDown;
            base.OnDetaching();
        }

        private void AssociatedObjectPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Handling the preview event stops it from reaching descendants and suppresses the
            // bubbling event from the original source. The re-raised event starts at
            // `AssociatedObject` instead.
            e.Handled = true;
            MouseWheelEventArgs eventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta){RoutedEvent = UIElement.MouseWheelEvent};
            base.AssociatedObject.RaiseEvent(eventArgs);
        }

        private void AssociatedObjectPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Copies the device, timestamp and button, so handlers further up see the same click.
            MouseButtonEventArgs eventArgs = new MouseButtonEventArgs(
                e.MouseDevice, e.Timestamp, e.ChangedButton){RoutedEvent = UIElement.MouseLeftButtonDownEvent};
            base.AssociatedObject.RaiseEvent(eventArgs);
        }
    }
}
