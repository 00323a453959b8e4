// Stands in for the MSHTML interop interface IHTMLEventObj (the browser event object of Microsoft's HTML library,
// which can't be had here), named by HTMLDocumentEvents2_oncontextmenuEventHandler; nothing calls its members.
namespace MSHTML
{
    public interface IHTMLEventObj
    {
    }
}
