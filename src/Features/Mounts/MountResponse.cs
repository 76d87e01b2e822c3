/*
 * An ordered set of three responses, from Willing through Hesitate to Refuse.
 */
namespace Ironbound.Features.Mounts
{
    internal enum MountResponse
    {
        Willing,
        Hesitate,
        Refuse
    }
}
