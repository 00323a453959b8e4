/*
 * Shows a server error message in up to three text lines with one button. Each setter-only
 * property writes its text block and collapses the block when given an empty string. The
 * constructor can prefill the title and first line from application resources.
 */
using System.Windows;
using System.Windows.Input;
using LorraRex.Util;

namespace LorraRex;

public partial class ServerErrorDialog
{

    public string Title
    {
        set
        {
            DialogTitle.Text = value;

            // Only an exact empty string collapses the line; null fails this comparison and leaves
            // it visible.
            if (value == "")
                DialogTitle.Visibility = Visibility.Collapsed;
            else
                DialogTitle.Visibility = Visibility.Visible;
        }
    }
    public string Sub1
    {
        set
        {
            DialogSub1.Text = value;
            if (value == "")
                DialogSub1.Visibility = Visibility.Collapsed;
            else
                DialogSub1.Visibility = Visibility.Visible;
        }
    }
    public string Sub2
    {
        set
        {
            DialogSub2.Text = value;
            if (value == "")
                DialogSub2.Visibility = Visibility.Collapsed;
            else
                DialogSub2.Visibility = Visibility.Visible;
        }
    }

    public ServerErrorDialog(bool setDefault = true)
    {
        LanguageUtil.SetLanguage();
        InitializeComponent();

        Button1.Click += button1_Click;

        if (setDefault)
        {
            this.Title = Application.Current.Resources["str_msg_falscomm_server_error_title"].ToString();
            this.Sub1 = Application.Current.Resources["str_popup_camera_select_off_desc"].ToString();
        }
    }

    public event RoutedEventHandler BtnOneClick;
    private void button1_Click(object sender, RoutedEventArgs e)
    {
        // The dialog closes before BtnOneClick subscribers run, whereas Enter in the key handler
        // closes without raising the event at all.
        this.Close();
        if (BtnOneClick != null)
            BtnOneClick(sender, e);
    }

    private void UserControl_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            this.Close();
        }
    }

    private void mainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }
}
