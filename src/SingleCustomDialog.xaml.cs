/*
 * A one-button message dialog whose title and body text are set through setter-only properties.
 * Clicking the button or pressing Enter closes it and then raises BtnOneClick, and SetBtnStyle
 * switches between two text layouts.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LorraRex.Util;

namespace LorraRex;

public partial class SingleCustomDialog
{
    public string Title
    {
        set
        {
            labelTitle.Text = value;
        }
    }

    public string Text
    {
        set
        {
            labelContent.Text = value;
        }
    }


    public SingleCustomDialog()
    {
        LanguageUtil.SetLanguage();
        InitializeComponent();

        button1.Click += button1_Click;
    }

    public event RoutedEventHandler BtnOneClick;
    private void button1_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
        if (BtnOneClick != null)
            BtnOneClick(sender, e);
    }

    private void UserControl_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            this.Close();
            BtnOneClick?.Invoke(sender, e);
        }
    }


    private void mainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keeps the window exactly as tall as its content grid, so longer text grows the dialog.
        this.Height = mainGrid.ActualHeight;
    }

    public void SetBtnStyle(int style = 0)
    {
        switch (style)
        {
            case 0:
                labelTitle.Foreground = (Brush)Application.Current.Resources["MainBackgroundColor"];
                labelTitle.FontWeight = FontWeights.Bold;
                labelTitle.FontSize = 20;
                labelTitle.Margin = new Thickness(0, 16, 0, 0);
                labelContent.Foreground = (Brush)Application.Current.Resources["MainBackgroundColor"];
                break;
            // Style 1 reads the title as it is now, so Title must already be set to empty before
            // this call for the title to collapse; any style other than 0 or 1 changes nothing.
            case 1:
                // 제목 없애기
                if (labelTitle.Text == "")
                {
                    labelTitle.Visibility = Visibility.Collapsed;
                }
                labelContent.Foreground = (Brush)Application.Current.Resources["MainBackgroundColor"];
                labelContent.FontWeight = FontWeights.Bold;
                labelContent.FontSize = 20;
                break;
        }
    }
}
