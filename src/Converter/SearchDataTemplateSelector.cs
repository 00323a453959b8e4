/*
 * Chooses the row template for a kanban search entry from its SearchDataType code. FindResource
 * looks each template key up through the container's resources and throws if the key is not found.
 * Codes 0, 1, 2 and 4 have their own templates; any other code, such as 3, reuses the card
 * template.
 */
using LorraRex.DB.Data;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Converter
{
    class SearchDataTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;
            KanbanSearchData ksd = item as KanbanSearchData;
            DataTemplate sNewDT = null;

            // Requires item to be a KanbanSearchData and container a FrameworkElement; a null from
            // either cast makes this line or FindResource throw.
            switch (ksd.SearchDataType)
            {
                case 0: // カード名、バーション検索
                    sNewDT = element.FindResource("CardDataTemplate") as DataTemplate;
                    break;

                case 1: // 期間
                    sNewDT = element.FindResource("PeriodDataTemplate") as DataTemplate;
                    break;

                case 2: // タグ
                    sNewDT = element.FindResource("TagDataTemplate") as DataTemplate;
                    break;

                case 4: // 進捗
                    sNewDT = element.FindResource("ProgressDataTemplate") as DataTemplate;
                    break;

                default:
                    sNewDT = element.FindResource("CardDataTemplate") as DataTemplate;
                    break;
            }

            return sNewDT;
        }
    }
}
