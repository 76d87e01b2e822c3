// Stand-in for Jotunn's Networking namespace, which the plug-in imports but calls nothing from.
namespace Jotunn.Networking
{
    internal static class NetworkNamespace
    {
    }
}
