/*
 * Chooses the WPF data template for a moment detail entry by its numeric DataType, looking up a
 * named template resource from the container element.
 */
using LorraRex.DB.Data;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Converter
{
    class MomentDetailTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            System.Windows.FrameworkElement element = container as FrameworkElement;
            MomentDetailData message = item as MomentDetailData;

            // DataType 0 and 2 both use Message, 1 uses Image, and every other value, such as 3 or
            // -1, falls through to Emoji.
            if (message.DataType == 0)
            {
                return element.FindResource("Message") as System.Windows.DataTemplate;
            }
            else if (message.DataType == 1)
            {
                return element.FindResource("Image") as System.Windows.DataTemplate;

            }
            else if (message.DataType == 2)
            {
                return element.FindResource("Message") as System.Windows.DataTemplate;
            }
            else
                return element.FindResource("Emoji") as System.Windows.DataTemplate;
        }
    }
}
