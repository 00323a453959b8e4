/*
 * A WPF dialog for writing a message, or viewing one without saving, that returns its result
 * through the public SafeboxText field after it closes. The constructor chooses the mode: view
 * mode hides save, fills in the given text and fixes the text area height, while edit mode shows
 * save and focuses the text box. While open, it listens to the singleton MqttEvent's OnShowAnime
 * for alerts and unsubscribes when closed.
 */
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace LorraRex.Views
{
    /// <summary>
    /// SafeBoxTextEditor.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SafeBoxTextEditor : Window
    {
        private SafeBoxTextEditorViewModel? viewModel;

        /// <summary>
        /// Read by the caller after closing: close, Escape and view-mode deactivation leave it
        /// empty, while Save stores the trimmed text.
        /// </summary>
        public string SafeboxText = "";

        public SafeBoxTextEditor(bool view = false, string text = "")
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();

            viewModel = new SafeBoxTextEditorViewModel();
            DataContext = viewModel;

            if (view == true)
            {
                this.Title = new Func<object>(() => Application.Current.Resources["MESSAGE_EDIT_TITLE_TXT_1"]).Invoke().ToString(); //메세지편집
                viewModel!.ShowSave = false;
                viewModel.TextData = text;
                viewModel.MainTextAreaHeight = 344;
            }
            else
            {
                this.Title = new Func<object>(() => Application.Current.Resources["MESSAGE_TEXT_5"]).Invoke().ToString(); //메세지 작성
                viewModel!.ShowSave = true;
                textData.Focus();
            }

            // Removed again in Window_Closed so the singleton stops calling into a closed window.
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnShowAnime += OnShowAnime;
        }

        ~SafeBoxTextEditor()
        {
            GC.Collect();
            //대기하고 있는 Finalizer들이 모두 실행되고 힙에서 제거될 때까지 대기
            GC.WaitForPendingFinalizers();
            //메모리의 상태에 변화가 생겼으므로 한 번 더 시도
            GC.Collect();
            GC.WaitForFullGCComplete();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            SafeboxText = "";
            this.Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // 저장버튼.
            SafeboxText = this.viewModel!.TextData.Trim();
            this.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                SafeboxText = "";
                this.Close();
            }
        }

        private void OnShowAnime(Type type, string msg, string identify = "")
        {
            // The event is shared, so alerts meant for other view model types are ignored.
            if (type == typeof(SafeBoxTextEditorViewModel))
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    viewModel!.AlertMsg = msg;
                    ((Storyboard)FindResource("HideAnimatino")).Begin();
                }));
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left button is pressed, and the catch keeps any such
                // failure from escaping the handler.
                if (e.ChangedButton == MouseButton.Left)
                    DragMove();
            }
            catch (Exception _)
            {
                //do not anything
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnShowAnime -= OnShowAnime;
            viewModel!.Dispose();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // In view mode, clicking away closes the window by reusing the close handler, queued
            // rather than closing inside the Deactivated event itself.
            if(viewModel!.ShowSave == false)
            {
                DispatcherUtil.BeginInvoke(new Action(() => {
                    btnClose_Click(null, null);
                }));
            }           
        }
    }
}
