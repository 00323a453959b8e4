/*
 * Holds the resource path of the app's icon image.
 */
namespace LorraRex.Properties
{
    internal static class NamedResources
    {
        public const string icon_ros = "/Resources/app_icon.png";
    }
}
