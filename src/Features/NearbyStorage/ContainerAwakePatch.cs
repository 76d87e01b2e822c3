/*
 * Registers each container with the shared registry as soon as its Awake runs.
 */
using HarmonyLib;

namespace Ironbound.Features.NearbyStorage;

[HarmonyPatch(typeof(Container), "Awake")]
internal static class ContainerAwakePatch
{
    private static void Postfix(Container __instance) => StorageRuntime.Registry.Register(__instance);
}
