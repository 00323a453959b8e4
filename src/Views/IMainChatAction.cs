/*
 * Contract for objects exposing a settable WPF command that runs the main-chat action.
 */
using System.Windows.Input;

namespace LorraRex.Views
{
    public interface IMainChatAction
    {
        ICommand DoMainChatAction { get; set; }
    }
}
