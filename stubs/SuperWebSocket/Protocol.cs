// Stand-in for the SuperWebSocket library, which can't be had: welveTo has
// "using SuperWebSocket.Protocol;" but uses nothing from it, and a namespace only exists in an
// assembly if it holds a type, so this file holds one empty one.

namespace SuperWebSocket.Protocol
{
    /// <summary>
    /// Empty; it only makes the namespace exist.
    /// </summary>
    public static class NamespaceMarker
    {
    }
}
