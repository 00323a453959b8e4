/*
 * Picks the template for a reminder row by its MsgType: 2 selects "GoogleReminder", while 0 and
 * every other value fall back to "NormalReminder".
 */
using LorraRex.DB.Data;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Converter
{
    class ScheduleTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            Reminder ret = item as Reminder;

            // Assumes item is a Reminder and container a FrameworkElement; if either cast gives
            // null, this line or FindResource throws.
            if(ret.MsgType == 0)
            {
                return element.FindResource("NormalReminder") as DataTemplate;
            }
            else if(ret.MsgType == 2)
            {
                return element.FindResource("GoogleReminder") as DataTemplate;
            }
            else
            {
                return element.FindResource("NormalReminder") as DataTemplate;
            }
        }
    }
}
