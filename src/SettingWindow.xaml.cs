/*
 * Hosts the settings pages. The constructor builds a SettingViewModel around the side menu's own
 * view model, optionally jumps to a page, and subscribes to language-change events and
 * SettingAction messages. A ServiceError message opens a modal error dialog owned by this window,
 * and closing the window by any route removes both subscriptions.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex;

public partial class SettingWindow : IRecipient<SettingWindow.SettingAction>
{
    public class SettingAction
    {
        public ActionType Type { get; set; }
        public object Param { get; set; }
    }

    public enum ActionType
    {
        ServiceError
    }

    private SettingViewModel viewModel;

    public SettingWindow(int index = -1)
    {
        LanguageUtil.SetLanguage();
        InitializeComponent();

        var sideMenuViewModel = (SettingSideMenuViewModel)settingSideMenu.DataContext;
        viewModel = new SettingViewModel(sideMenuViewModel);

        // The default of -1 keeps the side menu's initial page; a non-negative index selects that
        // page in the menu and navigates the view model to it.
        if (index >= 0)
        {
            sideMenuViewModel.CurrentFunction = index;
            this.viewModel.OnNavi(index);
        }

        DataContext = viewModel;

        Closed += SettingWindow_Closed;
        MqttEvent.GetInstance().OnChangeLanguage += mqttManager_OnChangeLanguage;

        WeakReferenceMessenger.Default.Register(this);
    }


    public void Receive(SettingAction action)
    {
        switch (action.Type)
        {
            case ActionType.ServiceError:
            {
                // The dialog is opened through DispatcherUtil.BeginInvoke rather than directly
                // inside the messenger callback.
                DispatcherUtil.BeginInvoke(() => { ShowServiceErrorDialog(); });
                break;
            }
        }
    }

    private void ShowServiceErrorDialog()
    {
        // Built with setDefault left true, so it shows the resource-based default title and first
        // line; CenterOwner relies on the Owner assigned below.
        Window dialog = new ServerErrorDialog()
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        dialog.Owner = DialogUtil.FindOwnerWindow(this);
        dialog.ShowDialog();
    }

    private void mqttManager_OnChangeLanguage()
    {
        Mouse.OverrideCursor = null;
        Close();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = null;
        Close();
    }

    private void SettingWindow_Closed(object sender, EventArgs e)
    {
        // MqttEvent is reached through a shared instance, so without this removal it would keep
        // calling into a closed window.
        MqttEvent.GetInstance().OnChangeLanguage -= mqttManager_OnChangeLanguage;
        WeakReferenceMessenger.Default.Unregister<SettingAction>(this);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            this.btnClose_Click(sender, e);
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.B)
        {
            this.btnClose_Click(sender, e);
        }
    }

    private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove throws when the left button is no longer pressed, so the exception is
            // ignored and the click simply does nothing.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
        catch (Exception)
        {
        }
    }
}
