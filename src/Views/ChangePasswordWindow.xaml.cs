/*
 * Shows the password-change form and talks to the rest of the app only through the weak-reference
 * messenger's LoginWindowAction messages. The constructor builds the view model with the force
 * flag and registers the window as a recipient. Save sends DoChangePassword with the stored
 * parameter dictionary, and the DialogRelogin or DialogChangePasswordSuccess replies become modal
 * dialogs. When the change is forced, the close button asks for confirmation instead of closing.
 * OnClosed unregisters the window and disposes the view model.
 */
using LorraRex.Util;
using LorraRex.ViewModel;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LorraRex.Views;

public partial class ChangePasswordWindow : Window, IRecipient<LoginWindowViewModel.LoginWindowAction>
{
    /// <summary>
    /// Created in the constructor and disposed in OnClosed, so it must not be used after the window
    /// closes.
    /// </summary>
    private ChangePasswordWindowViewModel viewModel;

    /// <summary>
    /// Cast with as, so it is null when the caller passes anything other than this dictionary type;
    /// it is forwarded unchanged with every save request.
    /// </summary>
    private Dictionary<string, object> param;

    /// <summary>
    /// When true, the close button opens a confirmation dialog instead of closing the window.
    /// </summary>
    private bool forceChangePassword;

    /// <summary>
    /// Filled once at the end of the constructor; as a plain auto-property it raises no change
    /// notification.
    /// </summary>
    public string ChangePasswordInfo { get; set; }

    public ChangePasswordWindow(object param, bool forceChangePassword)
    {
        // Runs before InitializeComponent, so whatever it sets is in place when the XAML loads its
        // resources.
        LanguageUtil.SetLanguage();
        InitializeComponent();
        this.param = param as Dictionary<string, object>;
        this.forceChangePassword = forceChangePassword;
        viewModel = new ChangePasswordWindowViewModel(forceChangePassword);
        DataContext = viewModel;
        // Registered only after the view model exists, because Receive can fire as soon as
        // registration completes.
        RegisterMessage();
        // The resource dictionary indexer returns null for a missing key, so the ToString call
        // here and in the other resource lookups would throw.
        ChangePasswordInfo = string.Format(Application.Current.Resources[__Internals.dbzi.ro9grkz0("", "", 3, 18)].ToString(), __Internals.dbzi.ro9grkz0("", "", 1, 8));
    }

    private void RegisterMessage()
    {
        // The weak reference does not keep the window alive, but only the explicit unregister in
        // OnClosed stops delivery to a closed window.
        WeakReferenceMessenger.Default.Register<LoginWindowViewModel.LoginWindowAction>(this);
    }

    private void UnregisterMessage()
    {
        WeakReferenceMessenger.Default.Unregister<LoginWindowViewModel.LoginWindowAction>(this);
    }

    /// <summary>
    /// The window also receives its own DoChangePassword messages and every other action type; the
    /// switch ignores everything except these two replies.
    /// </summary>
    public void Receive(LoginWindowViewModel.LoginWindowAction obj)
    {
        switch (obj.Type)
        {
        case LoginWindowViewModel.LoginWindowActionType.DialogRelogin:
            // Queued on the dispatcher so the modal dialog opens after the sender's Send call
            // returns, rather than blocking inside the messenger.
            DispatcherUtil.BeginInvoke(delegate
            {
                ShowDialogRelogin();
            }, 0);
            break;
        case LoginWindowViewModel.LoginWindowActionType.DialogChangePasswordSuccess:
            DispatcherUtil.BeginInvoke(delegate
            {
                ShowDialogChangePasswordSuccess();
            }, 0);
            break;
        }
    }

    private void ShowDialogChangePasswordSuccess()
    {
        SingleCustomDialog singleCustomDialog = new SingleCustomDialog
        {
            Title = Application.Current.Resources[__Internals.dbzi.ro9grkz0("", "", 2, 13)].ToString(),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Text = Application.Current.Resources[__Internals.dbzi.ro9grkz0("", "", 4, 27)].ToString()
        };
        // Dismissing the success dialog also closes this window.
        singleCustomDialog.BtnOneClick += SingleCustomDialog_BtnOneClick2;
        singleCustomDialog.Owner = this;
        singleCustomDialog.ShowDialog();
    }

    private void SingleCustomDialog_BtnOneClick2(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ShowDialogRelogin()
    {
        SingleCustomDialog singleCustomDialog = new SingleCustomDialog
        {
            Title = Application.Current.Resources[__Internals.dbzi.ro9grkz0("", "", 2, 13)].ToString(),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Text = Application.Current.Resources[__Internals.dbzi.ro9grkz0("", "", 2, 13)].ToString()
        };
        singleCustomDialog.BtnOneClick += SingleCustomDialog_BtnOneClick;
        singleCustomDialog.Owner = this;
        singleCustomDialog.ShowDialog();
    }

    private void SingleCustomDialog_BtnOneClick(object sender, RoutedEventArgs e)
    {
        // ShowLogin is sent before Close, so the login side is asked to show itself while this
        // window still exists.
        WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction
        {
            Type = LoginWindowViewModel.LoginWindowActionType.ShowLogin
        });
        Close();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        if (forceChangePassword)
        {
            CustomDialog customDialog = new CustomDialog
            {
                Title = string.Format(Application.Current.Resources[__Internals.dbzi.ro9grkz0("", "", 3, 19)].ToString(), __Internals.dbzi.ro9grkz0("", "", 1, 8)),
                DialogMessage = string.Format(Application.Current.Resources[__Internals.dbzi.ro9grkz0("", "", 3, 19)].ToString(), __Internals.dbzi.ro9grkz0("", "", 1, 8)),
                Button1Label = Application.Current.Resources[__Internals.dbzi.ro9grkz0("", "", 2, 14)].ToString(),
                Button2Label = string.Format(Application.Current.Resources[__Internals.dbzi.ro9grkz0("", "吝䞰겷딃疽嬫淭좴", 3, 23)].ToString(), __Internals.dbzi.ro9grkz0("", "", 1, 8)),
                Button2Click = delegate
                {
                    // The second button only sends DoCloseTallera; this window is not closed here.
                    WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction
                    {
                        Type = LoginWindowViewModel.LoginWindowActionType.DoCloseTallera
                    });
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.Owner = this;
            customDialog.ShowDialog();
        }
        else
        {
            Close();
        }
    }

    // the three boxes fill the view model's passwords that DoChangePassword checks and sends
    private void textPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        viewModel.CurrentPassword = textCurrentPassword.Password;
        viewModel.NewPassword = textNewPassword.Password;
        viewModel.ReEnterPassword = textReEnterPassword.Password;
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        // No validation happens here; the passwords were already copied into the view model by the
        // PasswordChanged handler, and param may be null.
        WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction
        {
            Type = LoginWindowViewModel.LoginWindowActionType.DoChangePassword,
            Param = param
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unregistering and disposing after the base call means no message is handled once the
        // window is closed.
        base.OnClosed(e);
        UnregisterMessage();
        viewModel.Dispose();
    }
}
