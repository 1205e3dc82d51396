/*
 * Registers the particle editor with the plugin host. Initialise returns one command that opens
 * ParticleEditorModule and then notifies the module that the plugin is ready. Unload passes
 * teardown to that same module.
 */
using System.Collections.Generic;
using CorePlugins;
using CorePlugins.Attributes;

namespace SolbeTec.Plugins.ParticleSystemEditor
{
    public sealed class EntryPoint : IPlugin
    {
        public string Name => "ParticleSystemEditor";

        public void Initialise(out List<PluginFunction> pluginCommands)
        {
            pluginCommands = new List<PluginFunction>();
            // The last argument names the module type that the command opens.
            pluginCommands.Add(new PluginFunction("yy_open_particle_system_editor", "open_particle_editor", "Opens particle system editor", "create", typeof(ParticleEditorModule)));

            // This runs after the command list is filled, so the out parameter is already assigned
            // when the module is notified.
            ParticleEditorModule.PluginInitialised();
        }

        public string FeatureFlag => null;

        public void Unload()
        {
            ParticleEditorModule.Unload();
        }
    }
}
