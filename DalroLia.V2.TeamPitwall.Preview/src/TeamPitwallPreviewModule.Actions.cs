/*
 * Routes each action identifier to its plan, planner or local-test handler, and every handled case
 * returns a succeeded or failed ModuleActionResult carrying a Dutch message for the user. Most
 * plan actions call EnsureInitialized, take _sync and refresh the shared plan view with
 * RefreshNativePlanLocked. They then turn a visible row 1–6 on the current page into a plan index
 * as page*6+row-1 and pass an edit string and that index to _nativePlan.QueueEdit instead of
 * changing the plan in place. After each queued edit the selection, page and open-menu fields are
 * kept in step, so later row-relative actions resolve to the intended stint. Identifiers that no
 * earlier branch matches fall through to the local server, live telemetry and sample-feed
 * handlers, all of which require the module to be running.
 */
using System;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Sockets;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule : IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference,
        IDalroLiaPropertySource, IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule,
        IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink
    {
        /// <summary>
        /// The identifier is tested in a fixed order, so the prefix branches must stay ahead of the
        /// generic switch and the trailing local-test section. A null actionId fails every prefix
        /// and equality test and ends at the not-running failure or the unknown-action failure.
        /// </summary>
        private ModuleActionResult ExecuteActionCore(string actionId)
            {
            // Holds the parsed visible row number in the row branches, and in the switch branch
            // the resolved plan index handed to QueueEdit.
            int index;

            // Toggles the planner automation mode between "auto-safe" and "review" and persists
            // the new mode.
            if (actionId == "native-plan-automation-toggle")
            {
                EnsureInitialized();
                lock (_sync)
                {
                    try
                    {
                    // Only an exact ordinal match on "auto-safe" leads to "review", so any other
                    // stored value, null included, switches to "auto-safe".
                    string nextMode = string.Equals(_plannerAutomationMode, "auto-safe", StringComparison.Ordinal)
                        ? "review" : "auto-safe";
                    // The mode is saved before the field is assigned, so if saving throws, the
                    // in-memory mode keeps its old value and the catch reports the failure.
                    _settingsStore.SavePlannerMode(nextMode);
                    _plannerAutomationMode = nextMode;
                    // Clears the remembered automatic fingerprint and the proposal status text, so
                    // nothing recorded under the previous mode is carried into the new one.
                    _nativePlanLastAutomaticFingerprint = null;
                    _nativePlanProposalActionStatus = string.Empty;
                    return ModuleActionResult.Succeeded(nextMode == "auto-safe"
                        ? "Veilig automatisch actief. Twijfel blijft ter controle staan."
                        : "Ieder planvoorstel wacht op jouw bevestiging.");
                    }
                    catch (Exception exception)
                    {
                    // Logging is skipped when there is no context or logger, and the failure
                    // result is returned in both cases.
                    if (_context != null && _context.Logger != null)
                        _context.Logger.Error("Plannerautomatisering kon niet worden omgeschakeld.", exception);
                    return ModuleActionResult.Failed("Plannerautomatisering kon niet veilig worden omgeschakeld.");
                    }
                }
            }
            // Keeps the current shared plan and closes the open replan proposal.
            if (actionId == "native-plan-replan-keep")
            {
                EnsureInitialized();
                lock (_sync)
                {
                    // _nativePlanCheck is reset to DateTime.MinValue right before the refresh, so
                    // the keep decision runs against a freshly refreshed proposal.
                    _nativePlanCheck = DateTime.MinValue;
                    RefreshNativePlanLocked();
                    if (!NativePlanProposalVisibleLocked())
                        return ModuleActionResult.Failed("Er staat geen actueel planvoorstel open.");
                    // The decision is recorded first. The fingerprint, decision key and revision
                    // are then copied into the dismissed fields, which mark this exact proposal as
                    // handled.
                    RecordNativePlanDecisionLocked("PLAN_KEPT");
                    _nativePlanProposalDismissedFingerprint = _nativePlanProposalFingerprint;
                    _nativePlanProposalDismissedDecisionKey = _nativePlanProposalDecisionKey;
                    _nativePlanProposalDismissedRevision = _nativePlanProposalRevision;
                    _nativePlanProposalLastHandledUtc = DateTime.UtcNow;
                    _nativePlanProposalActionStatus = "HUIDIG PLAN BEHOUDEN // VOORSTEL GESLOTEN";
                    ObserveAdviceDecisionLocked(false);
                    return ModuleActionResult.Succeeded("Huidig gedeeld plan blijft ongewijzigd.");
                }
            }
            // Applies the open proposal only if it is still the same one after a refresh.
            if (actionId == "native-plan-replan-apply")
            {
                EnsureInitialized();
                string acceptedFingerprint;
                lock (_sync)
                {
                    // The fingerprint is captured before the refresh. If the refresh produces a
                    // different proposal, or none, the apply fails as outdated, so the user never
                    // applies a proposal they have not seen.
                    acceptedFingerprint = _nativePlanProposalFingerprint;
                    _nativePlanCheck = DateTime.MinValue;
                    RefreshNativePlanLocked();
                    if (string.IsNullOrEmpty(acceptedFingerprint) || !string.Equals(
                        acceptedFingerprint, _nativePlanProposalFingerprint, StringComparison.Ordinal))
                    {
                        _nativePlanProposalActionStatus = "VOORSTEL VEROUDERD // NIEUW VOORSTEL BEREKENEN";
                        return ModuleActionResult.Failed("Telemetrie of plan is gewijzigd; controleer het nieuwe voorstel.");
                    }
                    // The proposal must also pass NativePlanProposalCanApplyLocked. If it does
                    // not, it stays advice only and the status line says so.
                    if (!NativePlanProposalCanApplyLocked(false))
                    {
                        _nativePlanProposalActionStatus = "ALLEEN ADVIES // NOG NIET VEILIG TOEPASBAAR";
                        return ModuleActionResult.Failed("Voorstel blijft advies: controleer verse data, pitstatus, zekerheid en planveiligheid.");
                    }
                    // Queuing can fail on its own terms, and the status then reports that the
                    // current plan stays in force.
                    if (!QueueNativePlanProposalLocked("VOORSTEL WORDT VOOR HET TEAM OPGESLAGEN"))
                    {
                        _nativePlanProposalActionStatus = "VOORSTEL NIET OPGESLAGEN // HUIDIG PLAN BEHOUDEN";
                        return ModuleActionResult.Failed("Planvoorstel kon niet veilig worden klaargezet.");
                    }
                    // The apply decision is recorded only after queuing has succeeded.
                    RecordNativePlanDecisionLocked("APPLY_QUEUED");
                    return ModuleActionResult.Succeeded("Planvoorstel wordt met revisiecontrole opgeslagen.");
                }
            }
            // Handles identifiers of the form native-plan-{fuel|energy}-{down|auto|up}-row-{1..6}.
            if (actionId != null && (actionId.StartsWith("native-plan-fuel-", StringComparison.Ordinal)
                || actionId.StartsWith("native-plan-energy-", StringComparison.Ordinal)))
            {
                EnsureInitialized();
                // For example, "native-plan-fuel-up-row-3" splits into exactly six parts: native,
                // plan, fuel, up, row, 3. Any other shape, row or word fails validation.
                string[] parts = actionId.Split('-');
                if (parts.Length != 6 || parts[4] != "row" || !int.TryParse(parts[5], out index) || index < 1 || index > 6
                    || (parts[2] != "fuel" && parts[2] != "energy") || (parts[3] != "down" && parts[3] != "auto" && parts[3] != "up"))
                    return ModuleActionResult.Failed("Onbekende Fuel/VE-wijziging.");
                lock (_sync)
                {
                    RefreshNativePlanLocked();
                    // Fuel and energy edits need a connected plan, unlike the menu-open branch
                    // further down.
                    if (!_nativePlan.Running) return ModuleActionResult.Failed("DalroLia-plan is nog niet verbonden.");
                    int count = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Count") ?? 0);
                    // Maps the visible row to a plan index, for example page 1 and row 3 give
                    // 6+3-1 = 8, the ninth stint.
                    int actual = (_nativePlanPage * 6) + index - 1;
                    int completed = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.CompletedCount") ?? 0);
                    if (actual < 0 || actual >= count) return ModuleActionResult.Failed("Deze stintregel is nog leeg.");
                    // The last stint takes no service target. With count 5, actual 4 is rejected
                    // because 4+1 >= 5.
                    if (actual + 1 >= count) return ModuleActionResult.Failed("Na de laatste stint is geen servicetarget nodig.");
                    // Stints already completed are locked. With a completed count of 2, indexes 0
                    // and 1 are refused.
                    if (actual < completed) return ModuleActionResult.Failed("Een afgeronde stop kan niet meer worden aangepast.");
                    string kind = parts[2];
                    string direction = parts[3];
                    string targetEdit;
                    // The auto direction needs no current value and restores the automatic target
                    // with "fuel-auto" or "energy-auto".
                    if (direction == "auto") targetEdit = kind + "-auto";
                    else
                    {
                        // The view key uses the visible row number, not the plan index, formatted
                        // with two digits. Row 3 reads Row03.FuelTargetLitres or
                        // Row03.EnergyTargetPercent.
                        string key = "DalroLia.Team.Plan.Row" + index.ToString("00") + "." + (kind == "fuel" ? "FuelTargetLitres" : "EnergyTargetPercent");
                        object rawCurrent = _nativePlanView.Value(key);
                        double current;
                        // The raw value is round-tripped through an invariant-culture string. A
                        // missing or unparseable value fails with a wait-for-target message.
                        if (rawCurrent == null || !double.TryParse(Convert.ToString(rawCurrent, CultureInfo.InvariantCulture), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out current))
                            return ModuleActionResult.Failed(kind == "fuel" ? "Wacht tot het automatische Fuel-doel bekend is." : "Voor deze auto is nog geen VE-doel bekend.");
                        // The fuel ceiling comes from the view and defaults to 500 when it is
                        // absent. The energy ceiling is a fixed 100 percent.
                        double maximum = kind == "fuel"
                            ? Convert.ToDouble(_nativePlanView.Value("DalroLia.Team.Plan.AutoMaxFuelLitres") ?? 500.0, CultureInfo.InvariantCulture)
                            : 100.0;
                        // A fuel ceiling that is NaN, infinite, zero or negative falls back to the
                        // same defaults.
                        if (double.IsNaN(maximum) || double.IsInfinity(maximum) || maximum <= 0.0) maximum = kind == "fuel" ? 500.0 : 100.0;
                        // Steps by one unit and clamps to the range from 0 to the ceiling. Energy
                        // 99.5 up gives min(100, 100.5) = 100, and fuel 0.4 down gives max(0,
                        // -0.6) = 0.
                        double next = Math.Max(0.0, Math.Min(maximum, current + (direction == "up" ? 1.0 : -1.0)));
                        // The new target is encoded with one decimal in invariant culture, for
                        // example "energy-set-100.0".
                        targetEdit = kind + "-set-" + next.ToString("0.0", CultureInfo.InvariantCulture);
                    }
                    if (!_nativePlan.QueueEdit(targetEdit, actual)) return ModuleActionResult.Failed("Fuel/VE-doel kon niet worden opgeslagen.");
                    // The edited stint becomes the selection so later switch-branch edits target
                    // it.
                    _nativePlanSelected = actual;
                    return ModuleActionResult.Succeeded(direction == "auto" ? "Automatisch doel wordt voor het team hersteld." : "Handmatig doel wordt voor het team opgeslagen.");
                }
            }
            if (actionId == "native-plan-menu-close")
            {
                // Closing the menu needs neither initialization nor a refresh; it only clears the
                // menu type and row.
                lock (_sync) { _nativePlanMenuType = null; _nativePlanMenuRow = -1; }
                return ModuleActionResult.Succeeded("Keuzemenu gesloten.");
            }
            if (actionId != null && actionId.StartsWith("native-plan-menu-open-", StringComparison.Ordinal))
            {
                EnsureInitialized();
                // The remainder has the form {kind}-{row}, for example "tyres-2".
                string rest = actionId.Substring("native-plan-menu-open-".Length);
                int row;
                // The last hyphen splits the kind from the row. A separator at position 0, as in
                // "-2", would leave an empty kind and is rejected.
                int separator = rest.LastIndexOf('-');
                if (separator < 1 || !int.TryParse(rest.Substring(separator + 1), out row) || row < 1 || row > 6)
                    return ModuleActionResult.Failed("Onbekend keuzemenu.");
                string kind = rest.Substring(0, separator);
                if (kind != "driver" && kind != "minutes" && kind != "pit" && kind != "tyres")
                    return ModuleActionResult.Failed("Onbekend keuzemenu.");
                lock (_sync)
                {
                    RefreshNativePlanLocked();
                    int count = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Count") ?? 0);
                    int actual = (_nativePlanPage * 6) + row - 1;
                    if (actual < 0 || actual >= count) return ModuleActionResult.Failed("Deze stintregel is nog leeg.");
                    // Opening the menu that is already open for the same stint closes it again, so
                    // the button acts as a toggle.
                    if (_nativePlanMenuRow == actual && _nativePlanMenuType == kind)
                    {
                        _nativePlanMenuType = null; _nativePlanMenuRow = -1;
                        return ModuleActionResult.Succeeded("Keuzelijst gesloten.");
                    }
                    // Opening a menu also selects its stint, and the menu is bound to the plan
                    // index, not to the visible row.
                    _nativePlanSelected = actual; _nativePlanMenuRow = actual; _nativePlanMenuType = kind;
                    return ModuleActionResult.Succeeded("Keuzes voor stint " + (actual + 1).ToString() + " geopend.");
                }
            }
            if (actionId != null && actionId.StartsWith("native-plan-menu-choice-", StringComparison.Ordinal))
            {
                EnsureInitialized();
                int choice;
                // Accepts choices 1–16. What a choice means depends on the menu type stored when
                // the menu was opened.
                if (!int.TryParse(actionId.Substring("native-plan-menu-choice-".Length), out choice) || choice < 1 || choice > 16)
                    return ModuleActionResult.Failed("Onbekende keuze.");
                lock (_sync)
                {
                    RefreshNativePlanLocked();
                    // A choice is only valid while a menu is open and the plan is connected.
                    if (!_nativePlan.Running || string.IsNullOrEmpty(_nativePlanMenuType) || _nativePlanMenuRow < 0)
                        return ModuleActionResult.Failed("Open eerst een keuzevak.");
                    string choiceEdit = null;
                    if (_nativePlanMenuType == "driver")
                    {
                        // Driver choices are 1-based driver numbers, so choice 3 becomes
                        // "driver-set-3" and is refused when it exceeds DriverCount.
                        int drivers = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.DriverCount") ?? 0);
                        if (choice > drivers) return ModuleActionResult.Failed("Deze coureur is niet beschikbaar.");
                        choiceEdit = "driver-set-" + choice.ToString();
                    }
                    else if (_nativePlanMenuType == "minutes")
                    {
                        int[] minutes = NativePlanMinuteChoices;
                        // Choice 1 is the automatic duration. Choice n >= 2 picks minutes[n-2], so
                        // choice 2 takes the first listed duration.
                        if (choice == 1) choiceEdit = "minutes-auto";
                        else
                        {
                            int optionIndex = choice - 2;
                            if (optionIndex < 0 || optionIndex >= minutes.Length) return ModuleActionResult.Failed("Deze duurkeuze bestaat niet.");
                            choiceEdit = "minutes-set-" + minutes[optionIndex].ToString();
                        }
                    }
                    else if (_nativePlanMenuType == "pit")
                    {
                        int[] pitSeconds = NativePlanPitChoices;
                        // Uses the same layout as the minutes menu: choice 1 is automatic and the
                        // rest index NativePlanPitChoices from choice 2.
                        if (choice == 1) choiceEdit = "pit-auto";
                        else
                        {
                            int optionIndex = choice - 2;
                            if (optionIndex < 0 || optionIndex >= pitSeconds.Length) return ModuleActionResult.Failed("Deze pitkeuze bestaat niet.");
                            choiceEdit = "pit-set-" + pitSeconds[optionIndex].ToString();
                        }
                    }
                    else if (_nativePlanMenuType == "tyres")
                    {
                        // Tyre choices have no automatic slot and index the list 1-based, so
                        // choice 1 takes the first entry.
                        string[] choices = NativePlanTyreChoices;
                        if (choice > choices.Length) return ModuleActionResult.Failed("Deze bandenkeuze bestaat niet.");
                        choiceEdit = "tyres-set-" + choices[choice - 1];
                    }
                    // choiceEdit stays null for an unrecognized menu type, which is reported like
                    // a failed queue.
                    if (choiceEdit == null || !_nativePlan.QueueEdit(choiceEdit, _nativePlanMenuRow))
                        return ModuleActionResult.Failed("Keuze kon niet worden opgeslagen.");
                    _nativePlanSelected = _nativePlanMenuRow;
                    // The page follows the edited stint, for example stint index 13 lands on page
                    // 2. The menu is then closed.
                    _nativePlanPage = _nativePlanSelected / 6;
                    _nativePlanMenuType = null;
                    _nativePlanMenuRow = -1;
                    return ModuleActionResult.Succeeded("Keuze wordt voor het team opgeslagen.");
                }
            }
            // Selects a visible row on the current page as the target for later switch-branch
            // edits.
            if (actionId != null && actionId.StartsWith("native-plan-select-", StringComparison.Ordinal))
            {
                EnsureInitialized();
                lock (_sync)
                {
                    RefreshNativePlanLocked();
                    if (!int.TryParse(actionId.Substring("native-plan-select-".Length), out index) || index < 1 || index > 6)
                        return ModuleActionResult.Failed("Onbekende stintregel.");
                    int count = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Count") ?? 0);
                    int actual = (_nativePlanPage * 6) + index - 1;
                    if (actual >= count) return ModuleActionResult.Failed("Deze stintregel is nog leeg.");
                    // Selecting a stint also closes any open choice menu.
                    _nativePlanSelected = actual;
                    _nativePlanMenuType = null;
                    _nativePlanMenuRow = -1;
                    return ModuleActionResult.Succeeded("Stint " + (actual + 1).ToString() + " geselecteerd.");
                }
            }
            // Row-level add and delete carry their visible row in the identifier, unlike the plain
            // add and delete in the switch below.
            bool addRow = actionId != null && actionId.StartsWith("native-plan-add-row-", StringComparison.Ordinal);
            bool deleteRow = actionId != null && actionId.StartsWith("native-plan-delete-row-", StringComparison.Ordinal);
            if (addRow || deleteRow)
            {
                EnsureInitialized();
                string prefix = addRow ? "native-plan-add-row-" : "native-plan-delete-row-";
                if (!int.TryParse(actionId.Substring(prefix.Length), out index) || index < 1 || index > 6)
                    return ModuleActionResult.Failed("Onbekende stintregel.");
                lock (_sync)
                {
                    RefreshNativePlanLocked();
                    if (!_nativePlan.Running) return ModuleActionResult.Failed("DalroLia-plan is nog niet verbonden.");
                    int count = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Count") ?? 0);
                    int visible = (_nativePlanPage * 6) + index - 1;
                    int actual;
                    // In an empty plan only page 0, row 1 may add, and it inserts at index 0.
                    // Otherwise add inserts after the visible row, so page 0 row 2 gives index 2,
                    // while delete removes the visible row itself.
                    if (addRow && count == 0 && _nativePlanPage == 0 && index == 1) actual = 0;
                    else if (addRow && (visible < 0 || visible >= count))
                        return ModuleActionResult.Failed("Deze stintregel is nog leeg.");
                    else if (!addRow && (visible < 0 || visible >= count))
                        return ModuleActionResult.Failed("Deze stintregel is nog leeg.");
                    else actual = addRow ? visible + 1 : visible;
                    string operation = addRow ? "add" : "delete";
                    if (!_nativePlan.QueueEdit(operation, actual))
                    {
                        if (_context != null && _context.Logger != null)
                            _context.Logger.Warning("Planneractie geweigerd: " + actionId + " | status=" + _nativePlan.Status);
                        return ModuleActionResult.Failed("Wijziging kon niet worden klaargezet.");
                    }
                    if (_context != null && _context.Logger != null)
                        _context.Logger.Information("Planneractie ontvangen: " + actionId + " | index=" + actual.ToString(CultureInfo.InvariantCulture) + " | status=" + _nativePlan.Status);
                    // After a delete the selection moves to min(actual, count-2), the last valid
                    // index once one row is gone. With count 5, deleting index 4 selects 3, and
                    // with count 1 the selection is cleared to -1.
                    _nativePlanSelected = addRow ? actual : (count <= 1 ? -1 : Math.Min(actual, count - 2));
                    // A cleared selection resets to page 0; otherwise the page follows the
                    // selection.
                    _nativePlanPage = _nativePlanSelected < 0 ? 0 : _nativePlanSelected / 6;
                    _nativePlanMenuType = null;
                    _nativePlanMenuRow = -1;
                    return ModuleActionResult.Succeeded(addRow ? "Nieuwe stint wordt direct hierna toegevoegd." : "Stint wordt verwijderd.");
                }
            }
            // These fixed identifiers map to edit names for QueueEdit. Any other identifier leaves
            // edit null and skips this branch.
            string edit = null;
            switch (actionId)
            {
                case "native-command-box": edit = "command-box"; break;
                case "native-command-save": edit = "command-save"; break;
                case "native-command-push": edit = "command-push"; break;
                case "native-command-normal": edit = "command-normal"; break;
                case "native-plan-add": edit = "add"; break;
                case "native-plan-delete": edit = "delete"; break;
                case "native-plan-driver-next": edit = "driver-next"; break;
                case "native-plan-minutes-down": edit = "minutes-down"; break;
                case "native-plan-minutes-up": edit = "minutes-up"; break;
                case "native-plan-pit-down": edit = "pit-down"; break;
                case "native-plan-pit-up": edit = "pit-up"; break;
                case "native-plan-tyres-next": edit = "tyres-next"; break;
                case "native-plan-stock-down": edit = "stock-down"; break;
                case "native-plan-stock-up": edit = "stock-up"; break;
            }
            if (edit != null)
            {
                EnsureInitialized();
                lock (_sync)
                {
                    RefreshNativePlanLocked();
                    if (!_nativePlan.Running) return ModuleActionResult.Failed("DalroLia-plan is nog niet verbonden.");
                    int count = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Count") ?? 0);
                    // Stock and command edits apply to the whole plan and always use index 0. Add
                    // inserts after the selection, or at the end when nothing is selected. With
                    // count 4, selection 1 gives index 2 and selection -1 gives 4.
                    if (edit == "stock-down" || edit == "stock-up" || edit.StartsWith("command-", StringComparison.Ordinal))
                        index = 0;
                    else if (edit == "add")
                        index = _nativePlanSelected < 0 ? count : Math.Min(count, _nativePlanSelected + 1);
                    else
                    {
                        // All other edits act on the selected stint and fail when the selection is
                        // missing or beyond the plan.
                        index = _nativePlanSelected;
                        if (index < 0 || index >= count) return ModuleActionResult.Failed("Selecteer eerst een stintregel.");
                    }
                    if (!_nativePlan.QueueEdit(edit, index))
                    {
                        if (_context != null && _context.Logger != null)
                            _context.Logger.Warning("Planneractie geweigerd: " + actionId + " | status=" + _nativePlan.Status);
                        return ModuleActionResult.Failed("Wijziging kon niet worden klaargezet.");
                    }
                    if (_context != null && _context.Logger != null)
                        _context.Logger.Information("Planneractie ontvangen: " + actionId + " | index=" + index.ToString(CultureInfo.InvariantCulture) + " | status=" + _nativePlan.Status);
                    // After an add, the new stint becomes selected and the page follows it. After
                    // a delete, the selection is clamped as in the row branch, but the page is
                    // left unchanged.
                    if (edit == "add") { _nativePlanSelected = index; _nativePlanPage = index / 6; }
                    else if (edit == "delete") _nativePlanSelected = count <= 1 ? -1 : Math.Min(index, count - 2);
                    return ModuleActionResult.Succeeded(edit.StartsWith("command-", StringComparison.Ordinal)
                        ? "Teamopdracht wordt op beide Pitwalls bijgewerkt."
                        : "Wijziging wordt automatisch opgeslagen.");
                }
            }
            // Covers page navigation and connecting the plan.
            if (actionId == "native-plan" || actionId == "native-plan-next" || actionId == "native-plan-previous")
            {
                EnsureInitialized();
                lock (_sync)
                {
                    if (actionId != "native-plan")
                    {
                        int pageCount = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Pages") ?? 1);
                        // Clamps the page to the range from 0 to pageCount-1, with pageCount
                        // defaulting to 1. With 3 pages, next on page 2 stays on 2, and a page
                        // count of 0 still yields page 0.
                        _nativePlanPage = Math.Max(0, Math.Min(pageCount - 1, _nativePlanPage + (actionId == "native-plan-next" ? 1 : -1)));
                        // The cached packet and check time are cleared before the refresh, so the
                        // new page is rebuilt instead of reusing the previous page's packet.
                        _nativePlanPacket = null; _nativePlanCheck = DateTime.MinValue; RefreshNativePlanLocked();
                        return ModuleActionResult.Succeeded("Stintpagina bijgewerkt.");
                    }
                    // An already running plan is reported as success without being restarted.
                    if (_nativePlan.Running) return ModuleActionResult.Succeeded("De planner in SimHub is al met jullie teamplan verbonden.");
                    // Starting requires a running module, a saved member name and a team code the
                    // credential vault can load; the loaded code is not used further here.
                    if (!_running || _memberProfile == null || string.IsNullOrWhiteSpace(_memberProfile.Name)
                        || !_credentialVault.TryLoad(out string planAccessCode))
                        return ModuleActionResult.Failed("Start Team Pitwall en sla je eigen coureursnaam en teamcode op.");
                    // When StartNativePlanLocked fails, its stored error message is shown, or a
                    // generic one if that message is blank.
                    return StartNativePlanLocked()
                        ? ModuleActionResult.Succeeded("DalroLia-stintplan verbinden...")
                        : ModuleActionResult.Failed(string.IsNullOrWhiteSpace(_nativePlanStartError)
                            ? "Planverbinding kon niet starten." : _nativePlanStartError);
                }
            }
            // Opens the planner connect page in the default browser through shell execution.
            if (string.Equals(actionId, "open-planner-browser", StringComparison.Ordinal))
            {
                EnsureInitialized();
                lock (_sync)
                {
                    // The lock covers only the profile and credential check; the browser is
                    // started outside _sync.
                    if (_memberProfile == null || string.IsNullOrWhiteSpace(_memberProfile.Name) || !_credentialVault.Exists)
                        return ModuleActionResult.Failed("Sla eerst je eigen coureursnaam en teamcode op.");
                }
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "https://team.dalrolia.example/planner/connect",
                            UseShellExecute = true
                        });
                    return ModuleActionResult.Succeeded("Browser geopend. Bevestig alleen de code die je daar zelf ziet.");
                }
                catch (Exception)
                {
                    // Any exception from starting the process becomes a failure result and is not
                    // logged.
                    return ModuleActionResult.Failed("De browser kon niet worden geopend.");
                }
            }
            // Every remaining action needs an initialized module and is handled entirely under
            // _sync.
            EnsureInitialized();
            lock (_sync)
            {
            // None of the actions below run while the module is switched off.
            if (!_running)
            {
                return ModuleActionResult.Failed("Schakel Team Pitwall eerst in.");
            }
            // From here on identifiers are compared case-insensitively, unlike the ordinal checks
            // above.
            if (string.Equals(actionId, "toggle-live-pitwall", StringComparison.OrdinalIgnoreCase))
            {
                return ToggleLivePitwallLocked();
            }
            if (string.Equals(actionId, "toggle-local-server", StringComparison.OrdinalIgnoreCase))
            {
                // Package status is re-detected from the application base directory on each
                // toggle, so readiness reflects the files currently present.
                _serverPackage = TeamPitwallLocalServerPackageStatus
                    .Detect(AppDomain.CurrentDomain.BaseDirectory);
                // Stopping ends live telemetry first, then the server. It then replaces the state
                // with a fresh one for the selected team and resets the sequence and automatic
                // mode.
                if (_serverHost.Running)
                {
                    StopLiveSpeedLocked();
                    _serverHost.Stop();
                    _state = NewState(_selectedTeamId);
                    _sequence = 0L;
                    _automaticMode.Reset();
                    _context.Logger.Information("Lokale Team Pitwall-testserver gestopt.");
                    return ModuleActionResult.Succeeded("Lokale testserver is volledig gestopt.");
                }
                if (!_serverPackage.Ready)
                {
                    // A package that is not ready reports its own detection message.
                    return ModuleActionResult.Failed(_serverPackage.Message);
                }
                string serverStartError;
                // The server is started for the selected team from the detected package directory,
                // and any start error is returned as it is.
                if (!_serverHost.Start(_serverPackage.PackageDirectory, _selectedTeamId, out serverStartError))
                {
                    return ModuleActionResult.Failed(serverStartError);
                }
                _context.Logger.Information("Lokale Team Pitwall-testserver gestart op 127.0.0.1.");
                return ModuleActionResult.Succeeded("Lokale testserver is actief op deze computer.");
            }
            if (string.Equals(actionId, "toggle-live-speed", StringComparison.OrdinalIgnoreCase))
            {
                return ToggleLiveSpeedLocked();
            }
            // While the local coordinator test is enabled, the clear and test actions are refused;
            // the toggles above stay available.
            if (_localCoordinatorForTest != null && _localCoordinatorForTest.Enabled)
            {
                return ModuleActionResult.Failed(
                    "Stop eerst de lokale coördinatorproef.");
            }
            if (string.Equals(
                    actionId,
                    "clear-local-feed",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Clearing local data is refused while live telemetry runs.
                if (_liveSpeedSession != null && _liveSpeedSession.Running)
                {
                    return ModuleActionResult.Failed(
                        "Stop eerst de live telemetrie.");
                }
                _state.Reset();
                _sequence = 0L;
                _automaticMode.Reset();
                _context.Logger.Information("Lokale Team Pitwall-testdata gewist.");
                return ModuleActionResult.Succeeded("Lokale testdata is gewist.");
            }
            // Every identifier except the feed test has been handled by now, so anything else is
            // unknown.
            if (!string.Equals(
                    actionId,
                    "test-local-feed",
                    StringComparison.OrdinalIgnoreCase))
            {
                return ModuleActionResult.Failed("Onbekende of ongeldige actie.");
            }
            // With the local server running, the test goes through the server instead and is
            // refused while live telemetry runs.
            if (_serverHost.Running)
            {
                if (_liveSpeedSession != null && _liveSpeedSession.Running)
                {
                    return ModuleActionResult.Failed(
                        "Stop eerst de live telemetrie.");
                }
                return RunLocalServerFeedTestLocked();
            }
            DateTime now = DateTime.UtcNow;
            // Two consecutive sequence numbers are taken, for example 1 and 2 when _sequence was
            // 0. The drivers packet is applied before the cars packet, and both use the same
            // timestamp.
            long driversSequence = ++_sequence;
            long carsSequence = ++_sequence;
            string rejectReason = null;
            if (!_state.TryApplyPacket(
                    DataPacket(driversSequence, _selectedTeamId),
                    now,
                    out rejectReason))
            {
                return ModuleActionResult.Failed(
                    "Lokale rijderdata werd geweigerd: " + rejectReason);
            }
            if (!_state.TryApplyPacket(
                    CarsPacket(carsSequence, _selectedTeamId),
                    now,
                    out rejectReason))
            {
                // If the cars packet is rejected, the state is reset, so an accepted drivers
                // packet is not left applied on its own.
                _state.Reset();
                return ModuleActionResult.Failed(
                    "Lokale autolijst werd geweigerd: " + rejectReason);
            }
            // A fully applied sample feed is reported to the automatic mode as an observed remote
            // team feed.
            _automaticMode.ObserveRemoteTeamFeed(true);
            _context.Logger.Information(
                "Lokale Team Pitwall-voorbeeldfeed gecontroleerd.");
            return ModuleActionResult.Succeeded(
                "Lokale voorbeeldfeed werkt. Server blijft uit.");
            }
            }
        }
        }
