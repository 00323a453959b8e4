/*
 * A second at-sign member picker that sends a MyAtSignAction as soon as a list selection change
 * leaves the view model with a current contact. A caller passes an at-sign type and owner ID
 * through SetAtSignTypeAndOwnerID, and those view model values are copied into every message, so
 * that call has to come before the user picks. MyAtSignAction is the message shape it sends.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Views
{
    /// <summary>
    /// Message sent through the default messenger; Param holds the chosen Contact, while AtSignType
    /// and OwnerID repeat the view model's values.
    /// </summary>
    public class MyAtSignAction
    {
        public MyAtSignActionType Type { get; set; }
        public object Param { get; set; }
        public int AtSignType { get; set; }
        public long OwnerID { get; set; }
    }

    public partial class AtSignMemberList2 : UserControl, IDisposable
    {
        AtSignMemberListViewModel2 viewModel;

        public AtSignMemberList2()
        {
            LanguageUtil.SetLanguage();
            this.InitializeComponent();
            viewModel = new AtSignMemberListViewModel2();
            viewModel.UseAtSignAction = true;
            this.DataContext = viewModel;
        }

        public void SetAtSignTypeAndOwnerID(int atSignType, long ownerID)
        {
            viewModel.AtSignType = atSignType;
            viewModel.OwnerID = ownerID;
        }

        public void Dispose()
        {
            viewModel.Dispose();
        }

        /// <summary>
        /// Runs on every selection change; nothing is sent while CurrentContactItem is null.
        /// </summary>
        private void ListContact_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Contact contact = viewModel.CurrentContactItem;
            if (contact != null)
            {
                WeakReferenceMessenger.Default.Send(new MyAtSignAction()
                {
                    Type = MyAtSignActionType.AtSignHandle,
                    Param = contact,
                    AtSignType = viewModel.AtSignType,
                    OwnerID = viewModel.OwnerID
                });
            }
        }
    }
}
