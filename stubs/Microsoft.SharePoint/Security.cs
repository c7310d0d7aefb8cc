// Stand-in for SharePoint's Microsoft.SharePoint.Security namespace, which the feature receiver
// imports and does not use; this one type only makes the namespace exist.
namespace Microsoft.SharePoint.Security
{
    static class NamespaceMarker { }
}
