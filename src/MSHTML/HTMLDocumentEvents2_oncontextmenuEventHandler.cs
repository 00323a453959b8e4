/*
 * Delegate for the document's context-menu event; it receives the event object as a COM interface
 * and returns a bool.
 */
namespace MSHTML {

[System.Runtime.InteropServices.TypeIdentifier("3050f1c5-98b5-11cf-bb82-00aa00bdce0b", "MSHTML.HTMLDocumentEvents2_oncontextmenuEventHandler")]
public delegate bool HTMLDocumentEvents2_oncontextmenuEventHandler([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] IHTMLEventObj pEvtObj);
}
