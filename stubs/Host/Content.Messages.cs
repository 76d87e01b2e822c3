// Host content for the game's messages: their words (a skill's description among them), the start message of being wet, the rain that soaks, and the biomes' names.
namespace Host
{
    public static partial class Content
    {
        private static void Messages()
        {
            Word("msg_newrecipe", "New recipe");
            Word("msg_noroom", "Inventory full");
            Word("se_wet_start", "You are wet");
            Word("skill_jump_description", "Jump higher and tire less doing it.");
            Effect("Wet").m_startMessage = "$se_wet_start";
            foreach (var (token, english) in new[] { ("blackforest", "Black Forest"), ("swamp", "Swamp"), ("mountain", "Mountain"), ("plains", "Plains"),
                ("mistlands", "Mistlands"), ("ocean", "Ocean"), ("ashlands", "Ash Lands"), ("deepnorth", "Deep North") })
            {
                Word("biome_" + token, english);
            }
            if (EnvMan.instance) EnvMan.instance.m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true });
        }
    }
}
