/*
 * Turns the auto-pit lock state and a recent pit-menu snapshot into one status word. The checks
 * run in a fixed order: disabled, stale data, manual override, trigger, targets, menu values, and
 * finally a match or a failed apply.
 */
using System;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Engineer;

/// <summary>
/// Bepaalt de acceptatiestatus van het pitmenu ten opzichte van de Fuel Lock-doelen.
/// Dit blijft strikt uitsluitend-lezend.
/// </summary>
public static class PitReadyStatus
{
    public static string Evaluate(
        DateTime nowUtc,
        bool automaticEnabled,
        string lockTrigger,
        bool manualOverride,
        bool lockVerified,
        bool hasExactFuelRatio,
        double targetVirtualEnergy,
        double targetFuelRatio,
        ModulePitMenuSnapshot pitMenu)
    {
        if (!automaticEnabled) return "OFF";
        // The snapshot must be at most 3 s old and at most 1 s ahead of nowUtc. Stale data gives
        // NO_DATA even under a manual override.
        if (pitMenu == null || pitMenu.TimestampUtc == DateTime.MinValue ||
            nowUtc - pitMenu.TimestampUtc > TimeSpan.FromSeconds(3) ||
            pitMenu.TimestampUtc - nowUtc > TimeSpan.FromSeconds(1))
            return "NO_DATA";

        if (manualOverride) return "MANUAL";
        // Ordinal comparison, so the trigger text must match exactly, including case.
        if (!string.Equals(lockTrigger, "AUTO PIT REQUEST", StringComparison.Ordinal))
            return pitMenu.PitRequested ? "WAIT" : "IDLE";

        if (!hasExactFuelRatio || !FinitePositive(targetVirtualEnergy) || !FinitePositive(targetFuelRatio))
            return "WAIT";
        if (!pitMenu.HasVirtualEnergy || !FinitePositive(pitMenu.SelectedVirtualEnergyPercent) ||
            !FinitePositive(pitMenu.SelectedFuelSetting))
            return "WAIT";
        // READY needs lockVerified, NRG within about one percentage point and a fuel ratio within
        // 0.001 of the targets.
        if (lockVerified &&
            Math.Abs(pitMenu.SelectedVirtualEnergyPercent - targetVirtualEnergy) <= 1.01 &&
            Math.Abs(pitMenu.SelectedFuelSetting - targetFuelRatio) <= 0.001)
            return "READY";

        return pitMenu.HasApplyResult && !pitMenu.LastApplySucceeded ? "ERROR" : "WAIT";
    }

    private static bool FinitePositive(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
}
