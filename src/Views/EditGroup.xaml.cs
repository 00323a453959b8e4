/*
 * Hosts the group-editing user control and binds it to its own EditGroupViewModel, which the
 * constructor creates. A handler shows a no-permission tip dialog, owned by the surrounding
 * window, when it is given the matching action. Dispose passes disposal on to the view model.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using Res = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    /// <summary>
    /// EditGroup.xaml 的交互逻辑
    /// </summary>
    public partial class EditGroup : UserControl, IDisposable
    {
        private EditGroupViewModel viewModel;
        /// <summary>
        /// Language is set before InitializeComponent so the XAML loads under the chosen language;
        /// the view model is created afterwards and then made the DataContext.
        /// </summary>
        public EditGroup()
        {

            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new EditGroupViewModel();
            DataContext = viewModel;
        }

        /// <summary>
        /// Only the ShowNoPermission action type is handled; any other type falls through the
        /// switch and does nothing.
        /// </summary>
        private void HandleAddGroupMemberAction(EditGroupWindowViewModel.EditGroupWindowAction obj)
        {
            switch(obj.Type)
            {
                case EditGroupWindowViewModel.EditGroupWindowActionType.ShowNoPermission:
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowNoPermissionDialog();
                    }));
                    break;
            }
        }

        private void ShowNoPermissionDialog()
        {
            Window dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[Res.TITLE_TIP].ToString(),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[Res.RENAME_NO_PERMISSION].ToString(),
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        public void Dispose()
        {
            viewModel.Dispose();
        }
    }
}
