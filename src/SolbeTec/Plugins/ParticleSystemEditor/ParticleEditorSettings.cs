/*
 * Defines the particle editor's user preferences: each property is bound to a preference key by
 * its Prefs attribute, and the constructor supplies the defaults. PreferencesManager registers
 * this type when the plugin initialises and unregisters it on unload.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.ParticleSystemEditor
{
    internal class ParticleEditorSettings
    {
        /// <summary>
        /// Each key is a public constant, so the same string serves both the attribute and any
        /// lookup outside this class.
        /// </summary>
        public const string PresetApplyConfirmPref = "cloud.ParticleEditor.Confirm Dialogs.presetApplyConfirm";
        [Prefs(PresetApplyConfirmPref, 10, "Automatic button choice on preset apply", "particleEd_presetapply_confirm", ePrefType.CHOICE, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference PresetApplyConfirm { get; set; }

        public const string UnlinkConfirmPref = "cloud.ParticleEditor.Confirm Dialogs.unlinkConfirm";
        [Prefs(UnlinkConfirmPref, 10, "Automatic button choice on unlink", "particleEd_unlink_confirm", ePrefType.CHOICE, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference UnlinkConfirm { get; set; }

        public const string EmittersPanelOrientationPref = "cloud.ParticleEditor.emittersPanelOrientation";
        [Prefs(EmittersPanelOrientationPref, 10, "Default emitters panel orientation", "particleEd_emitters_orientation", ePrefType.CHOICE, false, false)]
        public eSnappableWidgetOrientation EmittersPanelOrientation { get; set; }

        /// <summary>
        /// By default, both confirm dialogs ask every time and the emitters panel sits on the
        /// right.
        /// </summary>
        public ParticleEditorSettings()
        {
            PresetApplyConfirm = ConfirmDialog.eStandardAcceptancePreference.ALWAYS_ASK;
            UnlinkConfirm = ConfirmDialog.eStandardAcceptancePreference.ALWAYS_ASK;
            EmittersPanelOrientation = eSnappableWidgetOrientation.RIGHT;
        }
    }
}
