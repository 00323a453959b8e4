// Stands in for LetsControls.LetsCalendar of the maker's LetsCalendar library (not here): a WPF Calendar
// that can redraw its day buttons (Refresh) and shows the displayed month as "yyyy-MM" (TBoxYearMonth).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LetsControls
{
    public class LetsCalendar : Calendar
    {
        public LetsCalendar()
        {
            TBoxYearMonth.Text = DisplayDate.ToString("yyyy-MM");
            DisplayDateChanged += (sender, e) => TBoxYearMonth.Text = DisplayDate.ToString("yyyy-MM");
        }

        /// <summary>The displayed month, as "yyyy-MM".</summary>
        public TextBox TBoxYearMonth { get; } = new TextBox { IsReadOnly = true };

        /// <summary>Redraws the day buttons, so that what their templates bind to is read again.</summary>
        public void Refresh()
        {
            foreach (CalendarDayButton button in FindDayButtons(this))
            {
                object date = button.DataContext;
                button.DataContext = null;
                button.DataContext = date;
            }
        }

        private static IEnumerable<CalendarDayButton> FindDayButtons(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is CalendarDayButton button)
                {
                    yield return button;
                }
                foreach (CalendarDayButton descendant in FindDayButtons(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
