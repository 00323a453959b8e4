/*
 * Declares this window as a recipient of three CommunityToolkit messenger message types and
 * defines its own action message, where Type selects the action and the two untyped parameters
 * carry that action's data.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.View;
using LorraRex.ViewModel;
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Views;

/// <summary>
/// Interaction logic for AnonymousSetting.xaml
/// </summary>
public partial class AnonymousSetting : Window, IRecipient<AnonymousSetting.AnonymousSettingAction>, IRecipient<EditContactWindowViewModel.EditContactWindowAction>, IRecipient<AnonymousEditData.AnonymousDataFeeback>
{
    public class AnonymousSettingAction
    {
        public AnonymousSettingActionType Type { get; set; }
        public object Param { get; set; }
        public object Param2 { get; set; }
    }

    /// <summary>
    /// Because ShowContactCard is the only member, an unset Type also defaults to it.
    /// </summary>
    public enum AnonymousSettingActionType
    {
        ShowContactCard,
    }
}
