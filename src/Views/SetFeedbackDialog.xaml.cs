/*
 * Shows a feedback picker over its owner window and records the choice into the FeedbackMessage
 * passed in. HasChanged is cleared at construction and set only when a value is written, so the
 * caller can tell a pick from a dismissal. A prior feedback of type 1 is shown as pre-selected.
 * Picking directly stores the image's tagged value. The More button opens a larger modal picker
 * placed near the button. Every path ends by closing the dialog.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// SetFeedbackDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SetFeedbackDialog : Window
    {
        SetFeedbackDialogViewModel viewModel;
        FeedbackMessage feedbackMessage;

        public SetFeedbackDialog(FeedbackMessage feedbackMessage)
        {
            InitializeComponent();
            viewModel = new SetFeedbackDialogViewModel();
            DataContext = viewModel;
            SetLastFeedback(feedbackMessage);
            feedbackMessage.HasChanged = false;
            this.feedbackMessage = feedbackMessage;
            viewModel.AppName = LorraRex.Util.ConstantUtil.AppName;

        }
        private void SetLastFeedback(FeedbackMessage lastFeedbackMessage)
        {
            if (lastFeedbackMessage == null) return;
            if (!lastFeedbackMessage.IsValid) return;
            // Only a valid type-1 message pre-selects a value, and a stored 4 is never shown as
            // selected.
            if (lastFeedbackMessage.FeedbackType != 1) return;
            if (lastFeedbackMessage.FeedbackValue == 4) return;
            viewModel.SelectedNum = lastFeedbackMessage.FeedbackValue;
        }

        public void SetWindowSize(double x, double y)
        {
            var window = Owner;
            // Covers the whole owner. The blank sizes go to the view model for the layout.
            Width = window.ActualWidth;
            Height = window.ActualHeight;
            viewModel.BlankWidth = x;
            viewModel.BlankHeight = y;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) {
                Outside_PreviewMouseDown(sender, null);
            }
        }

        private void Outside_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Close();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // The panel stays hidden until the first render completes.
            feedbackPanel.Visibility = Visibility.Visible;
        }

        private void Feedback_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string vl = (sender as Image).Tag.ToString();
            // An unparsable tag yields 0, and that click is ignored.
            int Feedback = CommonUtil.ParseToInt(vl, 0);
            if (Feedback == 0) return;
            // Clicking the value that is already selected stores 4 instead. For example, with 2
            // selected, clicking 2 stores 4 and clicking 3 stores 3.
            feedbackMessage.FeedbackValue = viewModel.SelectedNum == Feedback ? (byte)4 : (byte)Feedback;
            feedbackMessage.HasChanged = true;
            Close();
        }

        private void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;

            int Width = 440;
            int Height = 406;

            Point location = btn.TransformToAncestor(DialogUtil.FindOwnerWindow(this)).Transform(new Point(0, 0));
            
            // Ratio of rendered to declared button width. It scales the 440×406 popup size before
            // checking whether it fits.
            var dpiScaleFactor = btn.ActualWidth / btn.Width;
            double left = location.X;
            double top = location.Y;
            // Clamps the popup inside the owner. For example, with owner ActualHeight 600, top 300
            // and scale 1, 300+406=706 exceeds 600, so top becomes 194.
            if (top + (Height * dpiScaleFactor) > DialogUtil.FindOwnerWindow(this).ActualHeight) {
                top = DialogUtil.FindOwnerWindow(this).ActualHeight - (Height * dpiScaleFactor);
            }

            if (left + (Width * dpiScaleFactor) > DialogUtil.FindOwnerWindow(this).ActualWidth) {
                left = DialogUtil.FindOwnerWindow(this).ActualWidth - (Width * dpiScaleFactor);
            }

            FeedbackMoreDialog dialog = new FeedbackMoreDialog(viewModel.SelectedNum);
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            // The offsets are relative to the owner, so this dialog's Left and Top are added to
            // get the final position.
            dialog.SetWindowPosition(Left + left, Top + top);
            feedbackPanel.Visibility = Visibility.Hidden;
            dialog.ShowDialog();
            // A SelectedNum of 0 from the More dialog means nothing was picked, so the message is
            // left unchanged.
            if (dialog.SelectedNum != 0)
            {
                feedbackMessage.FeedbackValue = dialog.SelectedNum;
                feedbackMessage.HasChanged = true;
            }
            Close();
        }
    }
}
