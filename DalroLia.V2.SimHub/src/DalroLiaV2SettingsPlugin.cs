/*
 * Builds the SimHub settings screen as a tab control with one ModulePage for each module of the
 * running DalroLiaV2Plugin host. Each page gets start, stop and health callbacks bound to its
 * module id. Setup and studio buttons appear only when the module implements those interfaces. A
 * sub-page replaces the tab's content, and its back action restores the module page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using DalroLia.V2.UI;
using SimHub.Plugins;

namespace DalroLia.V2.SimHub
{
    /// <summary>
    /// The WPF-facing part of the plug-in: SimHub asks it for the settings page. It is its own
    /// class so that the WPF types in its signatures never stop DalroLiaV2Plugin from loading
    /// where WPF is absent. The page shows one ModulePage per loaded module.
    /// </summary>
    public class DalroLiaV2SettingsPlugin : IPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Only the module with this id gets the six-zone colour preview; the match against the
        /// manifest id ignores case.
        /// </summary>
        private const string AmbilightModuleId = "dalrolia.v2.ambilight";

        public PluginManager PluginManager { get; set; }

        public ImageSource PictureIcon { get { return null; } }

        public string LeftMenuTitle { get { return "DalroLia V2"; } }

        public void Init(PluginManager pluginManager)
        {
            PluginManager = pluginManager;
        }

        public void End(PluginManager pluginManager)
        {
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            var tabs = new TabControl { Background = PitwallTheme.Brush(PitwallTheme.Carbon) };
            DalroLiaV2Plugin plugin = DalroLiaV2Plugin.Current;
            // Without a running main plug-in or its host there are no modules to list, so an empty
            // tab control is returned.
            if (plugin == null || plugin.Host == null) return tabs;
            foreach (ModuleRuntime runtime in plugin.Host.Modules.Where(m => m.Manifest != null && m.Instance != null))
            {
                var tab = new TabItem { Header = runtime.Manifest.DisplayName };
                // The callback captures this tab, so setup and studio pages opened from the module
                // page replace this tab's content rather than another's.
                tab.Content = Page(plugin.Host, runtime, content => tab.Content = content);
                tabs.Items.Add(tab);
            }
            return tabs;
        }

        private static ModulePage Page(ModuleHost host, ModuleRuntime runtime, Action<object> show)
        {
            string id = runtime.Manifest.ModuleId;
            IDalroLiaModule module = runtime.Instance;
            Func<bool> start = () => host.Start(id);
            Func<ModuleHealth> health = () => module.GetHealth();
            // page is still null when back is built; the lambda reads the variable only when
            // invoked, which is after the assignment below.
            ModulePage page = null;
            Action back = () => show(page);
            var setup = module as IDalroLiaIFlagsSetupModule;
            var studio = module as IDalroLiaIFlagsStudioModule;
            // A module without the studio or setup interface yields a null action, and the button
            // labels passed with it are null too.
            Action openStudio = studio == null ? (Action)null : () => show(new IFlagsStudioPage(studio, back));
            Action openSetup = setup == null ? (Action)null
                : () => show(new IFlagsSetupPage(setup, module as IDalroLiaActionModule, health, start, back, openStudio));
            page = new ModulePage(runtime.Manifest.DisplayName, id, start, () => host.Stop(id), health,
                module as IDalroLiaActionModule, openSetup, openSetup == null ? null : "iFLAGS SETUP",
                openSetup == null ? null : "Matrix, profiel en SimHub-koppeling controleren.", openSetup == null ? null : "Setup",
                openStudio, openStudio == null ? null : "Studio");
            page.SetModuleVersion(runtime.Manifest.Version);
            // The page shows as enabled unless the host has no health yet or reports Stopped or
            // Faulted.
            page.SetEnabledState(runtime.Health != null && runtime.Health.State != ModuleHealthState.Stopped && runtime.Health.State != ModuleHealthState.Faulted);
            page.EnableLiveStatusRefresh(TimeSpan.FromSeconds(1));
            var properties = module as IDalroLiaPropertySource;
            // The six colour properties are read in the fixed order 4, 1, 5, 2, 6, 3; a missing or
            // non-string property gives null in its slot.
            if (properties != null && string.Equals(id, AmbilightModuleId, StringComparison.OrdinalIgnoreCase))
                page.EnableSixZonePreview(
                    () => new[] { 4, 1, 5, 2, 6, 3 }.Select(i => properties.GetPropertyValue("DalroLia.Ambilight.SegmentColorHex" + i) as string).ToList(),
                    () => properties.GetPropertyValue("DalroLia.Ambilight.Status") as string);
            return page;
        }
    }
}
