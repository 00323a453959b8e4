/*
 * Empty view model for the invitation settings view; it holds no state.
 */
using System.Runtime.CompilerServices;
using LorraRex.Api;
using LorraRex.Command;

namespace LorraRex.ViewModel
{
    class SettingInvitationViewModel : BindableBase
    {
        public SettingInvitationViewModel() { }
    }
}
