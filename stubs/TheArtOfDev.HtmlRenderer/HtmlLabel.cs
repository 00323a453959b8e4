// Stands in for TheArtOfDev.HtmlRenderer.WPF.HtmlLabel (HTML Renderer for WPF, which can't be had here): see HtmlControl.
namespace TheArtOfDev.HtmlRenderer.WPF
{
    public class HtmlLabel : HtmlControl
    {
    }
}
