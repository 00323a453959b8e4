/*
 * Four categories used to classify GIF data blocks while decoding.
 */
namespace LorraRex.Component.WpfAnimatedGif.Decoding
{
    internal enum GifBlockKind
    {
        Control,
        GraphicRendering,
        SpecialPurpose,
        Other
    }
}
