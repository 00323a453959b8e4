/*
 * Draws a copy of the dragged item over the list while a drag goes on. The constructor paints a
 * rectangle of the item's size with a VisualBrush of the item and makes it the adorner's only
 * visual child. SetPosition stores an offset and asks the adorner layer to update, and
 * GetDesiredTransform adds that offset to the layer's own transform. The picture is moved by this
 * transform, while ArrangeOverride places it at the origin.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WPF.ObneTia.ServiceProviders.UI
{
    /// <summary>
    /// Shows a picture of the dragged item under the mouse, over the list it is dragged in.
    /// </summary>
    internal class DragAdorner : Adorner
    {
        private readonly Rectangle child;
        private double offsetLeft;
        private double offsetTop;

        public DragAdorner(UIElement adornedElement, FrameworkElement draggedItem, double opacity) : base(adornedElement)
        {
            // A VisualBrush paints the item live, so the picture follows what the item shows.
            child = new Rectangle
            {
                Width = draggedItem.ActualWidth,
                Height = draggedItem.ActualHeight,
                Fill = new VisualBrush(draggedItem) { Opacity = opacity },
                IsHitTestVisible = false,
            };
            // Neither the adorner nor the rectangle takes hits, so the lists below still get the
            // mouse and the drag events.
            IsHitTestVisible = false;
            AddVisualChild(child);
        }

        public void SetPosition(double left, double top)
        {
            // Update makes the layer ask again for GetDesiredTransform, which picks up the new
            // offsets. With no adorner layer as parent, nothing moves.
            offsetLeft = left;
            offsetTop = top;
            (VisualTreeHelper.GetParent(this) as AdornerLayer)?.Update(AdornedElement);
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // Left 40 and top 10 draw the picture 40 right of and 10 below the list's top left
            // corner.
            result.Children.Add(new TranslateTransform(offsetLeft, offsetTop));
            return result;
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => child;

        protected override Size MeasureOverride(Size constraint)
        {
            child.Measure(constraint);
            return child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The child sits at 0,0 with its measured size; its place on screen comes only from
            // the transform.
            child.Arrange(new Rect(child.DesiredSize));
            return finalSize;
        }
    }
}
