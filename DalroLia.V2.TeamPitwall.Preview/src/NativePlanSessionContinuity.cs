/*
 * Keeps one session identity stable when a session is seen first through a remote wire key and
 * later through a local canonical key. Local and Remote share three fields, and stableIdentity
 * changes only for a new session.
 */
namespace DalroLia.V2.TeamPitwall.Preview {
    internal sealed class NativePlanSessionContinuity {
        private string canonicalIdentity, wireIdentity, stableIdentity;
        internal void Clear() { canonicalIdentity = null; wireIdentity = null; stableIdentity = null; }
        internal string Local(string canonical, string wire) {
            if (string.IsNullOrWhiteSpace(canonical)) return null;
            bool same = string.Equals(canonicalIdentity, canonical, System.StringComparison.Ordinal);
            // After Remote("K") clears the canonical key, Local("X","K") counts as a migration and
            // keeps "K" as the stable identity.
            bool migration = canonicalIdentity == null && wire != null && string.Equals(wireIdentity, wire, System.StringComparison.Ordinal);
            if (!same && !migration) stableIdentity = canonical;
            canonicalIdentity = canonical; wireIdentity = wire; return stableIdentity;
        }
        internal string Remote(string wire) {
            if (string.IsNullOrWhiteSpace(wire)) return null;
            // Clearing the canonical key lets the next Local call qualify as a migration.
            if (!string.Equals(wireIdentity, wire, System.StringComparison.Ordinal)) { canonicalIdentity = null; wireIdentity = wire; stableIdentity = wire; }
            return stableIdentity;
        }
        internal static string Wire(string session, string track, string vehicle) {
            if (string.IsNullOrWhiteSpace(session) || string.IsNullOrWhiteSpace(track) || string.IsNullOrWhiteSpace(vehicle)) return null;
            return (session.Trim() + "|" + track.Trim() + "|" + NativePlanIdentity.Vehicle(vehicle)).ToUpperInvariant();
        }
    }
}
