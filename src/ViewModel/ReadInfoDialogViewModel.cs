/*
 * Backs the read-receipt dialog with one member list, the titles for the read and unread counts,
 * and a debug text. Whenever the list or IsFilterRead changes, the list's default collection view
 * is refiltered, so the view shows one side at a time.
 */
using System.Collections.ObjectModel;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// Who read a message: the members, read or not (IsFilterRead picks which the list shows), with their counts.
    /// </summary>
    public class ReadInfoDialogViewModel : BindableBase
    {
        private ObservableCollection<ReadInfoData> readInfoDataList = null;
        private string titleReadMember = "";
        private string titleUnreadMember = "";
        private string debugInfo = "";
        private bool isFilterRead = true;

        public ObservableCollection<ReadInfoData> ReadInfoDataList
        {
            get => readInfoDataList;
            set
            {
                SetProperty(ref readInfoDataList, value);
                // Refiltering after every assignment means a newly set list takes the current read
                // or unread choice at once.
                ApplyFilter();
            }
        }

        public string TitleReadMember { get => titleReadMember; set => SetProperty(ref titleReadMember, value); }

        public string TitleUnreadMember { get => titleUnreadMember; set => SetProperty(ref titleUnreadMember, value); }

        public string DebugInfo { get => debugInfo; set => SetProperty(ref debugInfo, value); }

        public bool IsFilterRead
        {
            get => isFilterRead;
            set
            {
                SetProperty(ref isFilterRead, value);
                ApplyFilter();
            }
        }

        private void ApplyFilter()
        {
            // The list starts as null and has no view to filter until one is assigned.
            if (readInfoDataList != null)
            {
                // Any item that is not a ReadInfoData yields null, which equals neither true nor
                // false, so it is hidden. For example, with isFilterRead false only members with
                // IsRead false are shown.
                System.Windows.Data.CollectionViewSource.GetDefaultView(readInfoDataList).Filter = item => (item as ReadInfoData)?.IsRead == isFilterRead;
            }
        }
    }
}
