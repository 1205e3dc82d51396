/*
 * Holds the constant string key that identifies the particle system editor's Duplicate hotkey.
 */
namespace SolbeTec.Plugins.ParticleSystemEditor.Hotkeys
{
    public static class HotkeyNames
    {
        public const string Duplicate = "ParticleSystemEditor.Duplicate";
    }
}
