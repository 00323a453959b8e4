/*
 * Chooses a template for a list that mixes kanban search entries and card tags. Search entries
 * switch on SearchDataType against the enumKanbanSearchItemType values. PERIOD gets its own
 * template and every other type gets the tag template. Card tags always get the tag template.
 */
using LorraRex.DB.Data;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Converter
{
    class SearchDataTemplateSelector2 : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;

            DataTemplate sNewDT = null;

            // The type test guards the cast here, but container must still be a FrameworkElement
            // for FindResource to work.
            if (item is KanbanSearchData)
            {
                var ksd = item as KanbanSearchData;

                switch (ksd.SearchDataType)
                {
                    case (int)LsValue.enumKanbanSearchItemType.TAG:
                        sNewDT = element.FindResource("TagDataTemplate") as DataTemplate;
                        break;

                    case (int)LsValue.enumKanbanSearchItemType.PERIOD:
                        sNewDT = element.FindResource("PeriodDataTemplate") as DataTemplate;
                        break;
                    default:
                        sNewDT = element.FindResource("TagDataTemplate") as DataTemplate;
                        break;
                }
            }
            else if(item is KanbanCardTag)
            {
                sNewDT = element.FindResource("TagDataTemplate") as DataTemplate;
            }


            // Stays null for an item of any other type, including null, so no template is chosen
            // here.
            return sNewDT;
        }
    }
}
