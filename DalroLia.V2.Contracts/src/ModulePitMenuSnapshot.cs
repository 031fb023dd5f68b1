/*
 * Two mutable data holders for a pit menu state and a fuel target. Values that may be absent are
 * plain doubles paired with a Has flag, because an unset double reads as 0 and cannot show absence
 * by itself. Nothing here keeps a flag and its value consistent.
 */
using System;

namespace DalroLia.V2.Contracts
{
    public sealed class ModulePitMenuSnapshot
    {
        public DateTime TimestampUtc { get; set; }

        public bool InPitLane { get; set; }

        public bool PitRequested { get; set; }

        public bool HasVirtualEnergy { get; set; }

        public double SelectedFuelSetting { get; set; }

        public string SelectedFuelText { get; set; }

        public double SelectedVirtualEnergyPercent { get; set; }

        public string SelectedVirtualEnergyText { get; set; }

        /// <summary>
        /// Check this flag before reading RecommendedVirtualEnergyPercent, since that value is 0
        /// when unset.
        /// </summary>
        public bool HasRecommendedVirtualEnergy { get; set; }

        public double RecommendedVirtualEnergyPercent { get; set; }

        public bool HasRecommendedFuelSetting { get; set; }

        public double RecommendedFuelSetting { get; set; }

        public string RecommendedFuelText { get; set; }

        public string ActivePenaltyType { get; set; }

        public bool HasApplyResult { get; set; }

        public bool LastApplySucceeded { get; set; }

        /// <summary>
        /// Plain DateTime values default to DateTime.MinValue when never set; nothing here enforces
        /// UTC kind or that completion follows the attempt.
        /// </summary>
        public DateTime LastApplyAttemptUtc { get; set; }

        public DateTime LastApplyCompletedUtc { get; set; }

        public string LastApplyMessage { get; set; }
    }

    public sealed class ModulePitFuelTarget
    {
        public double CurrentFuelLitres { get; set; }

        public double TargetFuelLitres { get; set; }

        public double TargetFuelPercent { get; set; }

        /// <summary>
        /// Each Has flag guards the double that follows it, which otherwise reads 0.
        /// </summary>
        public bool HasVirtualEnergyTarget { get; set; }

        public double TargetVirtualEnergyPercent { get; set; }

        public bool HasExactFuelSettingTarget { get; set; }

        public double ExactFuelSettingTarget { get; set; }
    }
}
