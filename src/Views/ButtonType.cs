namespace LorraRex.Views
{
    /// <summary>
    /// The button style of a one-button dialog, as SingleCustomDialog.SetBtnStyle takes it (0: with its title, confirm).
    /// </summary>
    public static class ButtonType
    {
        public const int OK = SingleCustomDialog.BtnStyle.CONFIRM;
    }
}
