/*
 * Base Thumb for elements that move around the editor. It hooks its own DragStarted, DragDelta and
 * DragCompleted events to empty virtual handlers, so subclasses get drag behaviour by overriding
 * them. Whenever the thumb's visual parent changes, it looks up the nearest IndicatorObject
 * ancestor and stores it as Target.
 */
using System.Windows.Controls.Primitives;

namespace SelraNor
{
    /// <summary>
    /// This thumb is the base for all the elements that move around the editor window.
    /// </summary>
    internal class ThumbBase : Thumb
    {
        public ThumbBase()
        {
            // A null style hides the default dashed keyboard-focus rectangle around the thumb.
            this.FocusVisualStyle = null;
            this.DragStarted += OnDragStarted;
            this.DragDelta += OnDragDelta;
            this.DragCompleted += OnDragCompleted;
        }

        public IndicatorObject Target { get; private set; }

        protected virtual void OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
        }

        protected virtual void OnDragDelta(object sender, DragDeltaEventArgs e)
        {
        }

        protected virtual void OnDragStarted(object sender, DragStartedEventArgs e)
        {
        }

        protected override void OnVisualParentChanged(System.Windows.DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            // The lookup runs again on every reparenting, so Target follows the current tree.
            // Until the first parent change it stays null.
            this.Target = HelperMethods.GetAncestor<IndicatorObject>(this);
        }
    }
}
