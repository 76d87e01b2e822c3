/*
 * Static holder sharing storage settings and a container registry; both are null until assigned.
 */
namespace Ironbound.Features.NearbyStorage
{
    internal static class StorageRuntime
    {
        internal static StorageSettings Settings;
        internal static ContainerRegistry Registry;
    }
}
