/*
 * Code-behind for the feedback settings view: it creates a SettingFeedbackViewModel, hands itself
 * to that view model as its IDialogService and binds the view model as DataContext. The view model
 * then calls back into the Show, Set and Hide methods. The message methods and the progress
 * methods queue their work through DispatcherUtil.BeginInvoke and show a modal window owned by the
 * containing window, while the two file pickers run directly on the caller's thread.
 * ShowProgressDialog creates the two progress fields that SetProgress and HideProgressDialog rely
 * on, so it must run first. Typing and paste handlers show an alert when the text goes past 200
 * characters.
 */
using LorraRex.DB;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LorraRex.Views;

/// <summary>
/// SettingFeedback.xaml の相互作用ロジック
/// </summary>
public partial class SettingFeedback : UserControl, SettingFeedbackViewModel.IDialogService
{
    private SettingFeedbackViewModel viewModel;

    public SettingFeedback()
    {
        // Runs before InitializeComponent, so the language it applies is already in place when the
        // XAML is loaded.
        LanguageUtil.SetLanguage();
        InitializeComponent();
        // The view model gets this control as its dialog service, so its requests land in the
        // methods below.
        viewModel = new SettingFeedbackViewModel(this);
        DataContext = viewModel;
    }

    /// <summary>
    /// Both progress fields stay null until ShowProgressDialog's queued action runs;
    /// HideProgressDialog resets progressDialog to null but keeps feedbackProgressDialog.
    /// </summary>
    private Window progressDialog;
    FeedbackProgressDialog feedbackProgressDialog;
    public void HideProgressDialog()
    {
        DispatcherUtil.BeginInvoke(
          new System.Action(() =>
            {
                // The null check makes a hide with no earlier show, or a second hide, do nothing.
                if (progressDialog != null)
                {
                    progressDialog.Close();
                    progressDialog = null;
                }
                // FindParent returns null when no Window is an ancestor; the
                // NullReferenceException from Activate is then swallowed by the empty catch.
                try
                {
                    Window windows = FindParent<Window>(this);
                    windows.Activate();
                    windows.Focus();
                }
                catch { }
            }));
    }

    /// <summary>
    /// Recursively walks up the visual tree from the parent of the given object and returns the
    /// first ancestor of type T, or null at the root. For example, with this control inside a Grid
    /// inside a Window, the Grid fails the cast and the next call returns the Window.
    /// </summary>
    private T FindParent<T>(DependencyObject dependencyObject) where T : DependencyObject
    {
        DependencyObject parent = VisualTreeHelper.GetParent(dependencyObject);
        if (parent == null)
            return null;
        return parent as T ?? FindParent<T>(parent);
    }

    public void SetProgress(int progress)
    {
        DispatcherUtil.BeginInvoke(new System.Action(() =>
        {
            // Requires ShowProgressDialog's action to have run already, because
            // feedbackProgressDialog is only assigned there.
            feedbackProgressDialog.Progress = progress;
        }));
    }

    public void ShowFeedbackFail()
    {
        DispatcherUtil.BeginInvoke(new System.Action(() =>
        {
            var dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["common_error_title"].ToString(),
                Text = Application.Current.Resources["common_error_feedback"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Setting Owner makes CenterOwner position the dialog over that window, and ShowDialog
            // blocks until the user dismisses it.
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }));
    }

    public void ShowFeedbackSuccess()
    {
        DispatcherUtil.BeginInvoke(new System.Action(() =>
        {
            var dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["common_error_title"].ToString(),
                Text = Application.Current.Resources["common_feedback_success"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }));
    }

    /// <summary>
    /// Not queued through the dispatcher, so it runs on the caller's thread. The file argument is
    /// overwritten only when the user confirms; otherwise it keeps its incoming value.
    /// </summary>
    public bool ShowImageFileWindow(ref string file)
    {
        var dialog = new OpenFileDialog();
        dialog.Multiselect = false;
        // A filter is a "description|patterns" pair: the description comes from resources and the
        // extension list is fixed here.
        dialog.Filter = Application.Current.Resources["file_filter_image"] + "|*.png;*.jpg;*.jpeg;*.gif;*.ico;*.bmp";
        var ret = dialog.ShowDialog();
        if (ret == true)
        {
            file = dialog.FileName;
        }
        // ShowDialog returns a nullable bool, so comparing with true maps both false and null to
        // false.
        return ret == true;
    }

    public void ShowNoCommentDialog()
    {
        DispatcherUtil.BeginInvoke(new System.Action(() =>
        {
            var dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["common_error_title"].ToString(),
                Text = Application.Current.Resources["common_error_comment"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }));
    }

    public void ShowOver2MinDialog()
    {
        DispatcherUtil.BeginInvoke(new System.Action(() =>
        {
            var dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["common_error_title"].ToString(),
                Text = Application.Current.Resources["common_over2min"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }));
    }

    public void ShowProgressDialog()
    {
        DispatcherUtil.BeginInvoke(new System.Action(() =>
        {
            feedbackProgressDialog = new FeedbackProgressDialog(null, true);
            // A plain Window hosts the progress control at a fixed width of 369, with its height
            // following the content.
            progressDialog = new Window()
            {
                Title = Application.Current.Resources["common_error_title"].ToString(),
                Content = feedbackProgressDialog,
                Width = 369,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Style = (Style)Application.Current.Resources["DefaultWindowStyle"],
            };
            // Subscribed before ShowDialog because ShowDialog blocks until the window closes.
            feedbackProgressDialog.DoCancel += FeedbackProgressDialog_DoCancel;
            progressDialog.Owner = DialogUtil.FindOwnerWindow(this);
            progressDialog.ShowDialog();
        }));
    }

    /// <summary>
    /// Forwards the progress control's cancel request to the view model.
    /// </summary>
    private void FeedbackProgressDialog_DoCancel()
    {
        viewModel.FeedbackProgressDialog_DoCancel();
    }

    public void ShowUnsupportDialog()
    {
        DispatcherUtil.BeginInvoke(new System.Action(() =>
        {
            var dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["common_error_title"].ToString(),
                Text = Application.Current.Resources["common_unsupport_video_msg"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }));
    }

    public bool ShowVideoFileWindow(ref string file)
    {
        var dialog = new OpenFileDialog();
        dialog.Multiselect = false;
        // Only .mp4 and .webm files are offered in the picker.
        dialog.Filter = Application.Current.Resources["file_filter_video"] + "|*.mp4;*.webm";
        var ret = dialog.ShowDialog();
        if (ret == true)
        {
            file = dialog.FileName;
        }
        return ret == true;
    }

    /// <summary>
    /// PreviewTextInput fires before the new text is inserted, so Length is the count before this
    /// keystroke. With 201 characters present, typing one more shows the alert. The handler never
    /// sets e.Handled, so the input still goes through.
    /// </summary>
    private void Feedback_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (((TextBox)sender).Text.Length > 200)
        {
            // The message is put on the view model, and then the AlertAppear storyboard is looked
            // up from resources and started.
            viewModel.AlertMsg = Application.Current.Resources["common_over200_error"].ToString();
            ((Storyboard)FindResource("AlertAppear")).Begin();
        }
    }

    /// <summary>
    /// Adds the pasted length to the current length: for example, 150 existing plus 60 pasted gives
    /// 210, which is over 200 and shows the alert. The paste itself is not cancelled.
    /// </summary>
    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        try
        {
            // If the clipboard data holds no string, the cast yields null, text.Length throws, and
            // the empty catch turns the paste into a no-op for this check.
            var text = e.DataObject.GetData(typeof(string)) as string;
            if (text.Length + ((TextBox)sender).Text.Length > 200)
            {
                viewModel.AlertMsg = Application.Current.Resources["common_over200_error"].ToString();
                ((Storyboard)FindResource("AlertAppear")).Begin();
            }
        }
        catch { }
    }
}
