using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.SimHub
{
    /// <summary>
    /// The LMU strategy reader (ModuleHost readLmuStrategy) over the game's REST API on this
    /// machine: the pit menu gives the tyres chosen for the coming stop. The API serves no stop
    /// history or service estimate, so those stay unknown and the team list stays empty.
    /// </summary>
    public partial class DalroLiaV2Plugin
    {
        private static readonly string[] TyreEntries = { "FL TIRE:", "FR TIRE:", "RL TIRE:", "RR TIRE:" };
        private volatile ModuleLmuStrategySnapshot _lmuStrategy;
        private int _lmuStrategyFetching;
        private DateTime _lmuStrategyRequestedUtc;

        /// <summary>The last pit menu read, while at most three seconds old and the game runs.</summary>
        internal ModuleLmuStrategySnapshot ReadLmuStrategy()
        {
            if (Data() == null) return null;
            DateTime now = _frameUtc;
            RefreshLmuStrategy(DateTime.UtcNow);
            ModuleLmuStrategySnapshot strategy = _lmuStrategy;
            return strategy != null && (now - strategy.TimestampUtc).TotalSeconds <= 3 ? strategy : null;
        }

        /// <summary>Asks the game for its pit menu at most once a second, off SimHub's data thread.</summary>
        private void RefreshLmuStrategy(DateTime now)
        {
            if ((now - _lmuStrategyRequestedUtc).TotalSeconds < 1 || Interlocked.CompareExchange(ref _lmuStrategyFetching, 1, 0) != 0) return;
            _lmuStrategyRequestedUtc = now;
            Task.Run(() =>
            {
                try
                {
                    ModuleLmuStrategySnapshot strategy = ParsePitMenu(PitMenuRequest("GET", PitMenuRoute, null), _frameUtc);
                    if (strategy != null) _lmuStrategy = strategy;
                }
                catch (Exception) { }
                finally { Interlocked.Exchange(ref _lmuStrategyFetching, 0); }
            });
        }

        /// <summary>
        /// The four wheel entries of the menu: each one not on "No Change" is a tyre changed, and
        /// the chosen set's type names the compound.
        /// </summary>
        internal static ModuleLmuStrategySnapshot ParsePitMenu(string json, DateTime now)
        {
            var entries = new JavaScriptSerializer { MaxJsonLength = 4194304 }.DeserializeObject(json) as object[];
            if (entries == null) return null;
            int wheels = 0, changed = 0;
            string compound = null;
            foreach (object item in entries)
            {
                var entry = item as Dictionary<string, object>;
                if (entry == null || Array.IndexOf(TyreEntries, entry.ContainsKey("name") ? entry["name"] as string : null) < 0) continue;
                var settings = entry.ContainsKey("settings") ? entry["settings"] as object[] : null;
                int current = entry.ContainsKey("currentSetting") && entry["currentSetting"] is int ? (int)entry["currentSetting"] : -1;
                var setting = settings != null && current >= 0 && current < settings.Length ? settings[current] as Dictionary<string, object> : null;
                string text = setting != null && setting.ContainsKey("text") ? setting["text"] as string : null;
                if (text == null) return null;
                wheels++;
                if (string.Equals(text.Trim(), "No Change", StringComparison.OrdinalIgnoreCase)) continue;
                changed++;
                string type = setting.ContainsKey("type") ? setting["type"] as string : null;
                if (!string.IsNullOrWhiteSpace(type)) compound = type.Trim().ToUpperInvariant();
            }
            return new ModuleLmuStrategySnapshot
            {
                TimestampUtc = now,
                CurrentTyreSelectionKnown = wheels == TyreEntries.Length,
                CurrentChangedTyres = changed,
                CurrentTyreCompound = compound,
                Teams = new List<ModuleLmuStrategyTeam>()
            };
        }
    }
}
