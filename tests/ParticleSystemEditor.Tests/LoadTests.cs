/*
 * Loads the plugin through its EntryPoint and checks what Initialise registers and what Unload
 * takes away again. Initialise registers a command, a preference, icon names and the renderer
 * shared with ParticleManager. runtimeLocation is set before Initialise so the plugin starts with
 * a runtime folder next to the test binaries. Unload runs in a finally block, so the registrations
 * are removed even when an assertion fails.
 */
using System.Collections.Generic;
using System.Linq;
using CorePlugins.Attributes;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins;
using SolbeTec.Plugins.ParticleSystemEditor;
using Xunit;

namespace ParticleSystemEditor.Tests
{
	public class LoadTests
	{
		[Fact]
		public void InitialiseRegistersAndUnloadTakesAway()
		{
			MacroExpansion.Set("runtimeLocation", System.IO.Path.Combine(System.AppContext.BaseDirectory, "runtime"));
			var plugin = new EntryPoint();
			plugin.Initialise(out List<PluginFunction> commands);
			try
			{
				Assert.Equal("open_particle_editor", commands.Single().Name);
				Assert.True(PreferencesManager.IsRegistered(ParticleEditorSettings.UnlinkConfirmPref));
				Assert.Equal(0xE902, IconTTF.Indirection["icon_ps_emmiter"]);
				Assert.Same(ParticleEditorModule.ParticleRender, ParticleManager.ParticleRender);
				Assert.NotNull(ParticleEditorModule.ParticleRender.GetParticleTypeTexture(SolbeTec.Resources.ePSysTexture.SHAPE_DISK));
			}
			finally
			{
				plugin.Unload();
			}
			Assert.False(PreferencesManager.IsRegistered(ParticleEditorSettings.UnlinkConfirmPref));
			Assert.False(IconTTF.Indirection.ContainsKey("icon_ps_link"));
		}
	}
}
