/*
 * Evaluate merges the pit-window, tyre, pressure and brake advisor states into one decision with a
 * status code and a detail text. It works down a fixed ladder: detached wheel first, then
 * box-this-lap causes, then monitor warnings, then the window approaching, then not-race and
 * no-data states, and finally Continue. The first check that matches returns, so the order of the
 * checks is the priority. The engine keeps no state between calls, and its helpers only build
 * detail text.
 */
using System;

namespace DalroLia.V2.Engineer {
    public sealed class StrategyDecisionInput {
        public PitWindowAdvisorState PitWindowState { get; set; }
        public double LapsUntilWindow { get; set; }
        public string PitWindowLimitingResource { get; set; }
        public TyreAdvisorState TyreState { get; set; }
        public TyrePressureAdvisorState PressureState { get; set; }
        public BrakeAdvisorState BrakeState { get; set; }
    }

    public sealed class StrategyDecisionResult {
        public StrategyDecisionState State { get; internal set; }
        public string StatusCode { get; internal set; }
        public string Detail { get; internal set; }
    }

    public sealed class StrategyDecisionEngine {
        public StrategyDecisionResult Evaluate(StrategyDecisionInput input) {
            if (input == null)
                return Result(StrategyDecisionState.NoData, "WACHT OP DATA", "De Engineer bouwt de eerste betrouwbare metingen op.");
            // Either source is enough on its own: TyreState Ready with PressureState Detached
            // still gives EmergencyStop.
            if (input.TyreState == TyreAdvisorState.Detached || input.PressureState == TyrePressureAdvisorState.Detached)
                return Result(StrategyDecisionState.EmergencyStop, "NOODSTOP", "Wielschade bevestigd - stop op een veilige plaats.");
            if (input.TyreState == TyreAdvisorState.Flat || input.PressureState == TyrePressureAdvisorState.Flat)
                return Result(StrategyDecisionState.BoxThisLap, "BOX DEZE RONDE", "Lekke band bevestigd - rij gecontroleerd naar de pits.");
            // A suspected leak from the pressure advisor ranks above a fuel or energy box call and
            // above every monitor warning.
            if (input.PressureState == TyrePressureAdvisorState.PossibleLeak)
                return Result(StrategyDecisionState.BoxThisLap, "BOX DEZE RONDE", "Aanhoudend drukverlies - vermijd kerbs en box.");
            if (input.TyreState == TyreAdvisorState.CriticalWear)
                return Result(StrategyDecisionState.BoxThisLap, "BOX DEZE RONDE", "Kritieke bandenslijtage - vervang de banden.");
            // The detail text matches "NRG" exactly and case-sensitively, so null, "nrg" or "FUEL
            // + NRG" all get the fuel-reserve text.
            if (input.PitWindowState == PitWindowAdvisorState.BoxThisLap)
                return Result(StrategyDecisionState.BoxThisLap, "BOX DEZE RONDE",
                    string.Equals(input.PitWindowLimitingResource, "NRG", StringComparison.Ordinal)
                        ? "De veilige Virtual Energy-reserve wordt deze ronde bereikt."
                        : "De veilige brandstofreserve wordt deze ronde bereikt.");
            // Monitor-level checks come only after every box decision, so an imbalance or brake
            // warning can never hide a leak, wear or reserve stop.
            if (input.PressureState == TyrePressureAdvisorState.Imbalance)
                return Result(StrategyDecisionState.Monitor, "CONTROLEER BANDEN", "Aanhoudend drukverschil - controleer de trend.");
            if (input.BrakeState == BrakeAdvisorState.FadeRisk ||
                input.BrakeState == BrakeAdvisorState.FrontLeftLag ||
                input.BrakeState == BrakeAdvisorState.FrontRightLag)
                return Result(StrategyDecisionState.Monitor, "CONTROLEER REMMEN", "Remgedrag wijkt af - bewaak remweg en koeling.");
            // Worn and Hot share one status code, and only the detail text tells them apart.
            if (input.TyreState == TyreAdvisorState.Worn || input.TyreState == TyreAdvisorState.Hot)
                return Result(StrategyDecisionState.Monitor, "BANDEN BEWAKEN",
                    input.TyreState == TyreAdvisorState.Hot
                        ? "Bandentemperatuur is hoog - rij rustiger en bewaak de trend."
                        : "Bandenslijtage loopt op - plan de volgende stop.");
            // This ranks below the monitor warnings, so an active brake or tyre warning hides the
            // laps-to-window countdown.
            if (input.PitWindowState == PitWindowAdvisorState.WindowApproaching)
                return Result(StrategyDecisionState.WindowApproaching, "WINDOW NADERT", WindowDetail(input.LapsUntilWindow));
            // NotRace and NoData come from the pit window only, so a tyre or brake problem is
            // still reported outside a race or before fuel data exists.
            if (input.PitWindowState == PitWindowAdvisorState.NotRace)
                return Result(StrategyDecisionState.NotRace, "GEEN RACE", "Pitstrategie wordt actief zodra een race start.");
            if (input.PitWindowState == PitWindowAdvisorState.NoData)
                return Result(StrategyDecisionState.NoData, "WACHT OP DATA", "Brandstof- en raceduurmetingen worden opgebouwd.");
            // Every remaining pit-window state, such as FinishWithoutStop, WindowOpen or Wait,
            // ends here, and ContinueDetail names it.
            return Result(StrategyDecisionState.Continue, "DOORRIJDEN", ContinueDetail(input));
        }

        /// <summary>
        /// Laps are rounded up, so 2.3 becomes "3". NaN, infinity, zero and negative values fall
        /// back to the text without a count.
        /// </summary>
        private static string WindowDetail(double lapsUntilWindow) {
            if (IsFinite(lapsUntilWindow) && lapsUntilWindow > 0)
                return "Finale pitwindow opent binnen ongeveer " + Math.Ceiling(lapsUntilWindow).ToString("0") + " ronde(n).";
            return "Het veilige finale pitwindow komt dichtbij.";
        }

        /// <summary>
        /// Builds a three-part summary of strategy, tyres and brakes. For example,
        /// FinishWithoutStop with "FUEL", tyres Ready and brakes BiteReady gives "Brandstof tot
        /// finish - banden goed - remmen gereed.".
        /// </summary>
        private static string ContinueDetail(StrategyDecisionInput input) {
            string strategy;
            switch (input.PitWindowState) {
            case PitWindowAdvisorState.FinishWithoutStop:
                // These resource matches are ordinal and case-sensitive, and any other value gets
                // the generic stock text.
                if (string.Equals(input.PitWindowLimitingResource, "NRG", StringComparison.Ordinal))
                    strategy = "NRG tot finish";
                else if (string.Equals(input.PitWindowLimitingResource, "FUEL", StringComparison.Ordinal))
                    strategy = "Brandstof tot finish";
                else if (string.Equals(input.PitWindowLimitingResource, "FUEL + NRG", StringComparison.Ordinal))
                    strategy = "Fuel/NRG tot finish";
                else
                    strategy = "Voorraad tot finish";
                break;
            case PitWindowAdvisorState.WindowOpen:
                strategy = "Pitwindow open";
                break;
            case PitWindowAdvisorState.Wait:
                strategy = "Stop nu nog te vroeg";
                break;
            default:
                strategy = "Strategie stabiel";
                break;
            }

            // Detached, Flat, CriticalWear, Worn and Hot have already returned earlier, so the
            // fallback covers the other tyre states, for example NoData.
            string tyre = input.TyreState == TyreAdvisorState.Ready ? "banden goed" :
                          input.TyreState == TyreAdvisorState.Cold ? "banden koud" :
                          input.TyreState == TyreAdvisorState.Learning ? "banden leren" : "banden bewaakt";
            // FadeRisk and the two front-lag states have already returned as Monitor, so only the
            // other brake states reach this choice.
            string brakes = input.BrakeState == BrakeAdvisorState.BiteReady ? "remmen gereed" :
                            input.BrakeState == BrakeAdvisorState.BrakesCold ? "remmen koud" :
                            input.BrakeState == BrakeAdvisorState.Learning ? "remmen leren" : "remmen bewaakt";
            return strategy + " - " + tyre + " - " + brakes + ".";
        }

        /// <summary>
        /// The setters are internal, so code outside the assembly can read a result but not change
        /// it.
        /// </summary>
        private static StrategyDecisionResult Result(StrategyDecisionState state, string status, string detail) {
            return new StrategyDecisionResult { State = state, StatusCode = status, Detail = detail };
        }

        private static bool IsFinite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
