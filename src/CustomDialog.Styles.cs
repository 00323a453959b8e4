namespace LorraRex
{
    /// <summary>
    /// The button styles SetBtnStyle takes, by name: 1 the warning (red) style, 2 the blue one, 0 the default.
    /// </summary>
    public partial class CustomDialog
    {
        public static class BtnColor
        {
            public const int Red = 1;
            public const int RedLine = 1;
            public const int Blue = 2;
        }

        public static class ButtonStyle
        {
            public const int Normal = 0;
        }
    }
}
