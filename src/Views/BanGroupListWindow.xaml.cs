/*
 * Shows a list of contacts, bound through BanGroupListViewModel built from a copy of the passed
 * list. The window closes on Enter or the close button and is dragged by its header.
 * HandleEditContactWindowAction closes it when given a GoChat action.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using static LorraRex.Util.ConstantUtil;
using static LorraRex.ViewModel.EditContactWindowViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// BanGroupListWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class BanGroupListWindow : Window
    {
        private BanGroupListViewModel viewModel;


        public BanGroupListWindow(List<CompoundContact> dataList)
        {
            // Runs before InitializeComponent, so whatever language it sets is in place when the
            // XAML loads.
            LanguageUtil.SetLanguage();
            InitializeComponent();
            // The ObservableCollection copies the items, so later changes to dataList do not reach
            // the view.
            viewModel = new BanGroupListViewModel(new ObservableCollection<CompoundContact>(dataList));
            this.DataContext = viewModel;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        private void HandleEditContactWindowAction(EditContactWindowAction obj)
        {
            // Only GoChat is handled; every other action type is ignored.
            switch (obj.Type)
            {
                case EditContactWindowActionType.GoChat:
                    // Close is queued through DispatcherUtil.BeginInvoke rather than called
                    // directly inside the action handler.
                    DispatcherUtil.BeginInvoke(() => {
                        Close();
                    });

                    break;
            }
        }

        /// <summary>
        /// 창에서 키보드로 닫기 처리
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // ENTER 입력 => 닫기
            if (e.Key == Key.Enter)
            {
                this.Close();
            }
        }

        /// <summary>
        /// 클릭하면 윈도우창 닫기
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// gridHeader 클릭이벤트 윈도우 이동
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gridHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            
            // DragMove throws when the left button is not pressed; that exception is swallowed so
            // a stray click does nothing.
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch(Exception)
            { }
        }
    }
}
