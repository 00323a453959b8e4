namespace LorraRex;

/// <summary>
/// The styles SetBtnStyle takes, by name: 0 the dialog with a title and its confirm button.
/// </summary>
public partial class SingleCustomDialog
{
    public static class BtnStyle
    {
        public const int CONFIRM = 0;
    }
}
