namespace LorraRex.Views
{
    public partial class BackgroundDialog
    {
        /// <summary>The numbers the dialog puts in the selected list: Default (-1) is the default background.</summary>
        public enum Backgound
        {
            Default = -1,
        }
    }
}
