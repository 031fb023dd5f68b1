/*
 * Builds the status text for an open plan proposal and starts the native plan connection, as part
 * of the module class. NativePlanProposalHoldReasonLocked reads plan values from _nativePlanView
 * in a fixed order and returns the first message that applies.
 * UpdateNativePlanProposalStatusLocked stores that message as the action status.
 * StartNativePlanLocked resets the plan session fields and then starts _nativePlan. If the start
 * fails, it stores a user-facing error, logs the exception and clears the plan state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule : IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink
    {
        /// <summary>
        /// The checks run in order and the first match is returned, so reordering them changes
        /// which message the user sees. A proposal that is not visible gets a waiting reason. A
        /// visible one passes through the gates for automatic application.
        /// </summary>
        private string NativePlanProposalHoldReasonLocked()
        {
            if (!NativePlanProposalOpenLocked()) return "GEEN OPEN VOORSTEL";
            if (!NativePlanProposalVisibleLocked())
            {
                // A weather block outranks the confidence, risk and value checks below it.
                if (PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AdviceWeatherBlocked")))
                    return "VOORSTEL WACHT // WEER: " +
                        Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.WeatherOptimizationReason"), CultureInfo.InvariantCulture);
                string risk = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.DecisionMarginLevel") ?? string.Empty, CultureInfo.InvariantCulture);
                string confidence = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanConfidence") ?? string.Empty, CultureInfo.InvariantCulture);
                if (confidence == "LAAG") return "VOORSTEL WACHT // ZEKERHEID LAAG";
                // High decision risk holds the proposal only when no feasibility correction is
                // flagged.
                if (risk == "HOOG" && !PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AdviceFeasibilityCorrection")))
                    return "VOORSTEL WACHT // BESLISRISICO HOOG";
                if (!PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AdviceValueProven")))
                    return "VOORSTEL WACHT // WINST NIET BEWEZEN";
                return "VOORSTEL WACHT // STABILISEREN / ADVIESRUST";
            }

            double telAge;
            // Telemetry must pass the freshness check and be at most 3 seconds old. For example,
            // an age of 3.5 returns the not-fresh message even when the check itself succeeds.
            if (!NativePlanTelemetryFreshLocked(out telAge) || telAge > 3.0) return "TELEMETRIE NIET VERS";
            if (PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AutoInPitLane"))) return "WACHT TOT NA PITSTRAAT";
            if (PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AutoSafetyCarActive")) || PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AutoYellowFlag"))) return "WACHT OP GROEN";

            bool constraintsKnown = PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ReplanConstraintsKnown"));
            if (!PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSafe"))) return "RIJTIJDPLAN NIET VEILIG";
            string confidenceLevel = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanConfidence") ?? string.Empty, CultureInfo.InvariantCulture);
            if (string.Equals(confidenceLevel, "LAAG", StringComparison.OrdinalIgnoreCase)) return "ZEKERHEID TE LAAG";
            // In review mode the method always returns inside this block, so the stabilisation,
            // confidence and risk gates below apply only to other modes.
            if (string.Equals(_plannerAutomationMode, "review", StringComparison.Ordinal))
            {
                string reviewRisk = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.DecisionMarginLevel"), CultureInfo.InvariantCulture);
                if (string.Equals(reviewRisk, "HOOG", StringComparison.Ordinal)) return "CONTROLEER ZELF // BESLISRISICO HOOG";
                return constraintsKnown ? "WACHT OP CONTROLE" : "HANDMATIG MOGELIJK // RIJTIJDREGELS CONTROLEREN";
            }
            if (!constraintsKnown) return "AUTO WACHT OP BEKENDE RIJTIJDREGELS";
            // A first-seen time of DateTime.MinValue counts as 0 seconds, so an untimed proposal
            // is reported as still stabilising. A proposal first seen 4 seconds ago gives 4, which
            // is below 10, so it also returns the stabilising message.
            double seen = _nativePlanProposalFirstSeenUtc == DateTime.MinValue ? 0 : (DateTime.UtcNow - _nativePlanProposalFirstSeenUtc).TotalSeconds;
            if (seen < 10) return "VOORSTEL 10 S STABILISEREN";
            string decisionRisk = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.DecisionMarginLevel") ?? string.Empty, CultureInfo.InvariantCulture);
            if (!string.Equals(confidenceLevel, "HOOG", StringComparison.OrdinalIgnoreCase)) return "AUTO WACHT OP HOGE ZEKERHEID";
            // A null or blank risk value is shown as ONBEKEND instead of an empty suffix.
            if (!string.Equals(decisionRisk, "LAAG", StringComparison.OrdinalIgnoreCase))
                return "AUTO WACHT // BESLISRISICO " + (string.IsNullOrWhiteSpace(decisionRisk) ? "ONBEKEND" : decisionRisk);
            // This is reached only when every earlier gate passed, confidence is HOOG and decision
            // risk is LAAG.
            return "VEILIG AUTOMATISCH TOEPASBAAR";
        }

        private void UpdateNativePlanProposalStatusLocked()
        {
            if (!NativePlanProposalVisibleLocked()) return;
            // The hold reason is written only when no action status exists yet, so a status set
            // elsewhere is never overwritten here.
            if (string.IsNullOrWhiteSpace(_nativePlanProposalActionStatus))
                _nativePlanProposalActionStatus = NativePlanProposalHoldReasonLocked();
        }

        private bool StartNativePlanLocked()
        {
            // When the plan is already running, this returns true without touching the session
            // fields or the last start error.
            if (_nativePlan.Running) return true;
            _nativePlanStartError = string.Empty;
            string teamCode;
            // A failed precondition returns false without setting _nativePlanStartError. The team
            // code loaded from the vault is later passed through TeamToken.
            if (!_running || _memberProfile == null || string.IsNullOrWhiteSpace(_memberProfile.Name) || !_credentialVault.TryLoad(out teamCode)) return false;
            try
            {
                _nativePlanEvent = "DalroLia-Live";
                _nativePlanTeam = _selectedTeamId;
                // Page, selection, packet and check time are reset so the new session does not
                // show the previous one's view.
                _nativePlanPage = 0;
                _nativePlanSelected = -1;
                _nativePlanPacket = null;
                _nativePlanCheck = DateTime.MinValue;
                _nativePlan.Start(_nativePlanEvent, _nativePlanTeam, "PITWALL", TeamMemberProfile.TeamToken(teamCode), null, DateTime.UtcNow.AddHours(12), _memberProfile.MemberId, _memberProfile.Name);
                return true;
            }
            catch (FileLoadException ex)
            {
                // The file exceptions are caught before the general Exception handler so each one
                // gets its own message.
                _nativePlanStartError = "Windows blokkeert een plannerbestand. Installeer de nieuwste DalroLia-update opnieuw.";
                if (_context != null && _context.Logger != null) _context.Logger.Error("Plannerbestand kon niet worden geladen.", ex);
                // Every failure path clears the plan state so a partly started session is not left
                // behind.
                ClearNativePlanLocked();
                return false;
            }
            catch (FileNotFoundException ex)
            {
                _nativePlanStartError = "Een planneronderdeel ontbreekt. Installeer de nieuwste DalroLia-update opnieuw.";
                if (_context != null && _context.Logger != null) _context.Logger.Error("Planneronderdeel ontbreekt.", ex);
                ClearNativePlanLocked();
                return false;
            }
            catch (Exception ex)
            {
                // Only the exception type name reaches the user message, while the full exception
                // goes to the logger.
                _nativePlanStartError = "Het beveiligde plannerproces kon niet starten (" + ex.GetType().Name + ").";
                if (_context != null && _context.Logger != null) _context.Logger.Error("Planverbinding kon niet starten.", ex);
                ClearNativePlanLocked();
                return false;
            }
        }
    }
}
