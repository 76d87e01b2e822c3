namespace Ironbound.Features.Mounts
{
    /// <summary>
    /// The action codes MountService.Send carries to the server. 0 is the handshake, which the
    /// service sends itself.
    /// </summary>
    internal static class MountCommand
    {
        internal const int Bind = 1;
        internal const int Release = 2;
        internal const int Whistle = 3;
    }

    /// <summary>
    /// Riding is the game's own Ride skill, so bond progress shows in the player's skill list.
    /// </summary>
    internal static class ModSkills
    {
        internal const Skills.SkillType Riding = Skills.SkillType.Ride;
    }
}
