/*
 * Turns action identifiers from the module's UI into changes to the shared team stint plan, the
 * option menus, the local test server and the sample telemetry feed. Each branch matches the
 * identifier by exact text or by prefix and returns a ModuleActionResult instead of throwing when
 * the input is bad. Plan branches hold _sync, call RefreshNativePlanLocked, and read counts and
 * targets from _nativePlanView. They turn an on-screen row (1 to 6) into an absolute plan row with
 * _nativePlanPage*6+row-1, queue a text command on _nativePlan, and then update the selection,
 * page and menu fields. Opening a menu stores its type and row, and a later choice action reads
 * both back. Any identifier that matches no plan or browser branch reaches the last block, which
 * needs the module to be running.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Transport.Preview;
using RC2Contracts = DalroLia.V2.TeamPitwall.Protocol;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule: IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink
    {
        /// <summary>
        /// The branches are tried in order and the first match returns. An identifier that matches
        /// none of them, including null, ends in the final block: it fails there if the module is
        /// not running, and is otherwise reported as an unknown action.
        /// </summary>
        public ModuleActionResult ExecuteAction(string actionId)
        {
            if (string.Equals(actionId,"native-plan-replan-keep",StringComparison.Ordinal))
            {
                EnsureInitialized();
                lock (_sync)
                {
                    // The check time is set to its minimum value right before the refresh, so the
                    // decision below is made on the newest refreshed proposal and not on the one
                    // last drawn.
                    _nativePlanCheck=DateTime.MinValue;
                    RefreshNativePlanLocked();
                    if (!NativePlanProposalVisibleLocked())
                        return ModuleActionResult.Failed("Er staat geen actueel planvoorstel open.");
                    // Stores the fingerprint of the declined proposal in the dismissed field. The
                    // apply branch makes the same assignment after a successful queue, so both
                    // actions close the proposal the same way.
                    _nativePlanProposalDismissedFingerprint=_nativePlanProposalFingerprint;
                    _nativePlanProposalActionStatus="HUIDIG PLAN BEHOUDEN // VOORSTEL GESLOTEN";
                    return ModuleActionResult.Succeeded("Huidig gedeeld plan blijft ongewijzigd.");
                }
            }
            if (string.Equals(actionId,"native-plan-replan-apply",StringComparison.Ordinal))
            {
                EnsureInitialized();
                lock (_sync)
                {
                    // The fingerprint is copied before the refresh because it is the proposal the
                    // user was shown. If it is empty, or the refresh produced a different
                    // fingerprint, the apply is refused, so a proposal nobody has looked at is
                    // never queued.
                    string shownFingerprint=_nativePlanProposalFingerprint;
                    _nativePlanCheck=DateTime.MinValue;
                    RefreshNativePlanLocked();
                    if (string.IsNullOrEmpty(shownFingerprint)||!string.Equals(shownFingerprint,_nativePlanProposalFingerprint,StringComparison.Ordinal))
                    {
                        _nativePlanProposalActionStatus="VOORSTEL VEROUDERD // NIEUW VOORSTEL BEREKENEN";
                        return ModuleActionResult.Failed("Telemetrie of plan is gewijzigd; controleer het nieuwe voorstel.");
                    }
                    if (!NativePlanProposalCanApplyLocked())
                    {
                        _nativePlanProposalActionStatus="ALLEEN ADVIES // NOG NIET VEILIG TOEPASBAAR";
                        return ModuleActionResult.Failed("Voorstel blijft advies: wacht op verse betrouwbare data buiten de pitstraat en bekende rijtijdregels.");
                    }
                    // CurrentNumber is treated as one-based, so subtracting 1 gives a zero-based
                    // stint index. For example, 3 becomes 2. A missing value defaults to 0 and
                    // becomes -1, which still passes the currentCount<-1 check further down.
                    int currentCount=PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.CurrentNumber"),0)-1;
                    // The stop count defaults to -1 when absent, and that value is rejected before
                    // QueueProposal is called.
                    int stops=PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedStops"),-1);
                    // Suggested stint seconds become whole minutes clamped to 1..240. For example,
                    // 2700 s gives 45 and 20000 s gives 240. A null value converts to 0 and clamps
                    // up to 1.
                    int stintMinutes=(int)Math.Max(1d,Math.Min(240d,Math.Round(Convert.ToDouble(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedStintSeconds"),CultureInfo.InvariantCulture)/60d)));
                    // Suggested pit time stays in seconds, rounded and clamped to 0..1800. For
                    // example, 37.4 gives 37 and 2500 gives 1800.
                    int pit=(int)Math.Max(0d,Math.Min(1800d,Math.Round(Convert.ToDouble(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedPitSeconds"),CultureInfo.InvariantCulture))));
                    string nextDriver=Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedNextDriver")??string.Empty,CultureInfo.InvariantCulture);
                    // The tyre text is lowercased so the ordinal substring tests below match
                    // regardless of case.
                    string tyres=Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedTyres")??string.Empty,CultureInfo.InvariantCulture).ToLowerInvariant();
                    // The tests run in order (four tyres, then left, then right), and any other
                    // text becomes "none". For example, "4 Banden" becomes "4 banden", contains "4
                    // band", and maps to "all".
                    string tyreMode=tyres.IndexOf("4 band",StringComparison.Ordinal)>=0?"all":tyres.IndexOf("2 links",StringComparison.Ordinal)>=0?"left":tyres.IndexOf("2 rechts",StringComparison.Ordinal)>=0?"right":"none";
                    // The proposal revision captured with the proposal is passed along. A false
                    // result from QueueProposal is reported the same way as a negative stop count.
                    if (currentCount<-1||stops<0||!_nativePlan.QueueProposal(_nativePlanProposalRevision,currentCount,stops,stintMinutes,pit,nextDriver,tyreMode))
                    {
                        _nativePlanProposalActionStatus="VOORSTEL NIET OPGESLAGEN // HUIDIG PLAN BEHOUDEN";
                        return ModuleActionResult.Failed("Planvoorstel kon niet veilig worden klaargezet.");
                    }
                    _nativePlanProposalDismissedFingerprint=_nativePlanProposalFingerprint;
                    _nativePlanProposalActionStatus="VOORSTEL WORDT VOOR HET TEAM OPGESLAGEN";
                    return ModuleActionResult.Succeeded("Planvoorstel wordt met revisiecontrole opgeslagen.");
                }
            }
            // Expected format is native-plan-<fuel|energy>-<down|auto|up>-row-<1..6>. For example,
            // "native-plan-fuel-up-row-3" splits on '-' into exactly six parts, with part 2
            // "fuel", part 3 "up" and part 5 "3". Anything else fails before the lock is taken.
            if (actionId!=null&&(actionId.StartsWith("native-plan-fuel-",StringComparison.Ordinal)||actionId.StartsWith("native-plan-energy-",StringComparison.Ordinal)))
            {
                EnsureInitialized();
                string[] fuelParts=actionId.Split(new char[] {'-'});
                int fuelRow;
                if(fuelParts.Length!=6||fuelParts[4]!="row"||!int.TryParse(fuelParts[5],out fuelRow)||fuelRow<1||fuelRow>6||(fuelParts[2]!="fuel"&&fuelParts[2]!="energy")||(fuelParts[3]!="down"&&fuelParts[3]!="auto"&&fuelParts[3]!="up"))return ModuleActionResult.Failed("Onbekende Fuel/VE-wijziging.");
                lock(_sync)
                {
                    RefreshNativePlanLocked();
                    // Fuel and energy edits need a running plan connection. The menu, select and
                    // proposal branches do not make this check.
                    if(!_nativePlan.Running)return ModuleActionResult.Failed("DalroLia-plan is nog niet verbonden.");
                    int total=Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Count")??0);
                    // Converts a page-relative row to an absolute plan index. For example, page 2,
                    // row 3 gives 2*6+3-1 = 14.
                    int actualRow=_nativePlanPage*6+fuelRow-1;
                    int completed=Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.CompletedCount")??0);
                    if(actualRow<0||actualRow>=total)return ModuleActionResult.Failed("Deze stintregel is nog leeg.");
                    // The last stint has no following stop, so it gets no service target. With
                    // total 15, index 14 is refused.
                    if(actualRow+1>=total)return ModuleActionResult.Failed("Na de laatste stint is geen servicetarget nodig.");
                    // Rows with an index below CompletedCount belong to finished stints and are
                    // locked against target edits.
                    if(actualRow<completed)return ModuleActionResult.Failed("Een afgeronde stop kan niet meer worden aangepast.");
                    string resource=fuelParts[2];
                    string direction=fuelParts[3];
                    string command;
                    // "auto" sends fuel-auto or energy-auto, which needs no current value.
                    if(direction=="auto")command=resource+"-auto";
                    else
                    {
                        // The target key uses the on-screen row number in two digits, not the
                        // absolute index. For example, row 3 on any page reads
                        // "...Row03.FuelTargetLitres". This means the view's row values describe
                        // the current page.
                        string targetKey="DalroLia.Team.Plan.Row"+fuelRow.ToString("00")+"."+(resource=="fuel"?"FuelTargetLitres":"EnergyTargetPercent");
                        object currentValue=_nativePlanView.Value(targetKey);
                        double currentTarget;
                        // The current target has to parse as an invariant-culture number. Without
                        // it there is no base to step from, so the edit is refused.
                        if(currentValue==null||!double.TryParse(Convert.ToString(currentValue,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out currentTarget))return ModuleActionResult.Failed(resource=="fuel"?"Wacht tot het automatische Fuel-doel bekend is.":"Voor deze auto is nog geen VE-doel bekend.");
                        // The fuel ceiling comes from AutoMaxFuelLitres and defaults to 500.
                        // Energy is a percentage capped at 100.
                        double maximum=resource=="fuel"?Convert.ToDouble(_nativePlanView.Value("DalroLia.Team.Plan.AutoMaxFuelLitres")??500,CultureInfo.InvariantCulture):100d;
                        // A NaN, infinite or non-positive fuel ceiling falls back to 500, so the
                        // clamp below always has a usable upper bound.
                        if(double.IsNaN(maximum)||double.IsInfinity(maximum)||maximum<=0d)maximum=resource=="fuel"?500:100;
                        // Moves the target by one unit and clamps it to 0..maximum. For example,
                        // 99.6 up with a maximum of 100 gives 100. Going down from 0.4 gives 0.
                        double adjusted=Math.Max(0d,Math.Min(maximum,currentTarget+(direction=="up"?1:-1)));
                        // Formats with one decimal in the invariant culture. For example, fuel at
                        // 42 gives "fuel-set-42.0".
                        command=resource+"-set-"+adjusted.ToString("0.0",CultureInfo.InvariantCulture);
                    }
                    if(!_nativePlan.QueueEdit(command,actualRow))return ModuleActionResult.Failed("Fuel/VE-doel kon niet worden opgeslagen.");
                    // The edited row becomes the selection, but the page is left unchanged.
                    _nativePlanSelected=actualRow;
                    return ModuleActionResult.Succeeded(direction=="auto"?"Automatisch doel wordt voor het team hersteld.":"Handmatig doel wordt voor het team opgeslagen.");
                }
            }
            // Closing a menu only clears the menu fields. It needs no initialization or refresh.
            if (string.Equals(actionId,"native-plan-menu-close",StringComparison.Ordinal))
            {
                lock(_sync)
                {
                    _nativePlanMenuType=null;
                    _nativePlanMenuRow=-1;
                }
                return ModuleActionResult.Succeeded("Keuzemenu gesloten.");
            }
            if (actionId!=null&&actionId.StartsWith("native-plan-menu-open-",StringComparison.Ordinal))
            {
                EnsureInitialized();
                // The rest of the identifier has the form <type>-<row>, for example "tyres-4". The
                // last '-' separates the row, and a separator at index 0 means the type is empty
                // and is rejected.
                string spec=actionId.Substring("native-plan-menu-open-".Length);
                int separator=spec.LastIndexOf('-');
                int pageRow;
                if(separator<1||!int.TryParse(spec.Substring(separator+1),out pageRow)||pageRow<1||pageRow>6)return ModuleActionResult.Failed("Onbekend keuzemenu.");
                string menuType=spec.Substring(0,separator);
                // Only these four menu types can be stored, and the choice branch handles exactly
                // these four.
                if(menuType!="driver"&&menuType!="minutes"&&menuType!="pit"&&menuType!="tyres")return ModuleActionResult.Failed("Onbekend keuzemenu.");
                lock(_sync)
                {
                    RefreshNativePlanLocked();
                    int total=Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Count")??0);
                    int actualRow=_nativePlanPage*6+pageRow-1;
                    if(actualRow<0||actualRow>=total)return ModuleActionResult.Failed("Deze stintregel is nog leeg.");
                    // Opening the menu that is already open on the same row closes it again, so
                    // the same button works as a toggle.
                    if(_nativePlanMenuRow==actualRow&&_nativePlanMenuType==menuType)
                    {
                        _nativePlanMenuType=null;
                        _nativePlanMenuRow=-1;
                        return ModuleActionResult.Succeeded("Keuzelijst gesloten.");
                    }
                    _nativePlanSelected=actualRow;
                    _nativePlanMenuRow=actualRow;
                    _nativePlanMenuType=menuType;
                    return ModuleActionResult.Succeeded("Keuzes voor stint "+(actualRow+1)+" geopend.");
                }
            }
            if (actionId!=null&&actionId.StartsWith("native-plan-menu-choice-",StringComparison.Ordinal))
            {
                EnsureInitialized();
                int choice;
                // Any choice from 1 to 16 passes this first check. Each menu type then narrows the
                // range to its own list.
                if(!int.TryParse(actionId.Substring("native-plan-menu-choice-".Length),out choice)||choice<1||choice>16)return ModuleActionResult.Failed("Onbekende keuze.");
                lock(_sync)
                {
                    RefreshNativePlanLocked();
                    // A choice only has meaning after an open action has stored a menu type and
                    // row. Closing, selecting or applying a choice clears them.
                    if(!_nativePlan.Running||string.IsNullOrEmpty(_nativePlanMenuType)||_nativePlanMenuRow<0)return ModuleActionResult.Failed("Open eerst een keuzevak.");
                    string command=null;
                    if(_nativePlanMenuType=="driver")
                    {
                        // Driver choices are one-based and limited by DriverCount. For example,
                        // with 3 drivers, choice 4 is refused and choice 2 sends "driver-set-2".
                        int drivers=Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.DriverCount")??0);
                        if(choice>drivers)return ModuleActionResult.Failed("Deze coureur is niet beschikbaar.");
                        command="driver-set-"+choice;
                    }
                    else if(_nativePlanMenuType=="minutes")
                    {
                        // Eight fixed stint lengths in minutes. For example, choice 3 sends
                        // "minutes-set-60", and choice 9 or higher is refused.
                        int[] values=new int[] {30,45,60,75,90,105,120,150};
                        if(choice>values.Length)return ModuleActionResult.Failed("Deze duurkeuze bestaat niet.");
                        command="minutes-set-"+values[choice-1];
                    }
                    else if(_nativePlanMenuType=="pit")
                    {
                        // Choice 1 restores automatic pit time. Choice n from 2 upward maps to
                        // values[n-2]: choice 2 sends "pit-set-0", choice 9 sends "pit-set-180",
                        // and choice 10 is refused.
                        int[] values=new int[] {0,30,45,60,75,90,120,180};
                        if(choice==1)command="pit-auto";
                        else
                        {
                            int value=choice-2;
                            if(value<0||value>=values.Length)return ModuleActionResult.Failed("Deze pitkeuze bestaat niet.");
                            command="pit-set-"+values[value];
                        }
                    }
                    else if(_nativePlanMenuType=="tyres")
                    {
                        // Choices 1 to 4 map to none, left, right and all, the same tyre modes the
                        // proposal branch derives.
                        string[] values=new string[] {"none","left","right","all"};
                        if(choice>values.Length)return ModuleActionResult.Failed("Deze bandenkeuze bestaat niet.");
                        command="tyres-set-"+values[choice-1];
                    }
                    // The command can only be null if the stored menu type is none of the four.
                    // Both that case and a refused queue report the same failure.
                    if(command==null||!_nativePlan.QueueEdit(command,_nativePlanMenuRow))return ModuleActionResult.Failed("Keuze kon niet worden opgeslagen.");
                    _nativePlanSelected=_nativePlanMenuRow;
                    // The page follows the edited row so that it stays visible. For example, row
                    // 14 gives page 2.
                    _nativePlanPage=_nativePlanSelected/6;
                    _nativePlanMenuType=null;
                    _nativePlanMenuRow=-1;
                    return ModuleActionResult.Succeeded("Keuze wordt voor het team opgeslagen.");
                }
            }
            if (actionId!=null&&actionId.StartsWith("native-plan-select-",StringComparison.Ordinal))
            {
                EnsureInitialized();
                lock(_sync)
                {
                    RefreshNativePlanLocked();
                    int row;
                    // This branch parses the row after the refresh, inside the lock, and does not
                    // require a running plan.
                    if(!int.TryParse(actionId.Substring("native-plan-select-".Length),out row)||row<1||row>6)return ModuleActionResult.Failed("Onbekende stintregel.");
                    int total=Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Count")??0);
                    int actualRow=_nativePlanPage*6+row-1;
                    // Only the upper bound is checked, because a row of 1..6 on a page of 0 or
                    // higher cannot give a negative index.
                    if(actualRow>=total)return ModuleActionResult.Failed("Deze stintregel is nog leeg.");
                    _nativePlanSelected=actualRow;
                    _nativePlanMenuType=null;
                    _nativePlanMenuRow=-1;
                    return ModuleActionResult.Succeeded("Stint "+(actualRow+1)+" geselecteerd.");
                }
            }
            // Add and delete per row share this branch and differ only in prefix, target index and
            // follow-up selection.
            bool addRow=actionId!=null&&actionId.StartsWith("native-plan-add-row-",StringComparison.Ordinal);
            bool deleteRow=actionId!=null&&actionId.StartsWith("native-plan-delete-row-",StringComparison.Ordinal);
            if (addRow||deleteRow)
            {
                EnsureInitialized();
                string prefix=addRow?"native-plan-add-row-":"native-plan-delete-row-";
                int row;
                if(!int.TryParse(actionId.Substring(prefix.Length),out row)||row<1||row>6)return ModuleActionResult.Failed("Onbekende stintregel.");
                lock(_sync)
                {
                    RefreshNativePlanLocked();
                    if(!_nativePlan.Running)return ModuleActionResult.Failed("DalroLia-plan is nog niet verbonden.");
                    int total=Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Count")??0);
                    int actualRow=_nativePlanPage*6+row-1;
                    int commandRow;
                    if(addRow)
                    {
                        // In an empty plan, only row 1 on page 0 can add, and it inserts at index
                        // 0. Otherwise the new stint goes directly after an existing row. For
                        // example, row 3 on page 2 gives index 14 and inserts at 15.
                        if(total==0&&_nativePlanPage==0&&row==1)commandRow=0;
                        else
                        {
                            if(actualRow<0||actualRow>=total)return ModuleActionResult.Failed("Deze stintregel is nog leeg.");
                            commandRow=actualRow+1;
                        }
                    }
                    else
                    {
                        // Delete works on the row itself, which has to exist.
                        commandRow=actualRow;
                        if(commandRow<0||commandRow>=total)return ModuleActionResult.Failed("Deze stintregel is nog leeg.");
                    }
                    if(!_nativePlan.QueueEdit(addRow?"add":"delete",commandRow))
                    {
                        // Refusals are logged with the plan status when a logger is available. The
                        // context and logger are null-checked here, although the local server
                        // branches below call the logger directly.
                        if(_context!=null&&_context.Logger!=null)_context.Logger.Warning("Planneractie geweigerd: "+actionId+" | status="+_nativePlan.Status);
                        return ModuleActionResult.Failed("Wijziging kon niet worden klaargezet.");
                    }
                    if(_context!=null&&_context.Logger!=null)_context.Logger.Information("Planneractie ontvangen: "+actionId+" | index="+commandRow.ToString(CultureInfo.InvariantCulture)+" | status="+_nativePlan.Status);
                    // After an add, the new row is selected. After a delete, the row now at that
                    // index is selected, clamped to the new last index total-2. For example,
                    // deleting index 4 of 5 selects 3, and deleting the only row leaves nothing
                    // selected (-1).
                    _nativePlanSelected=addRow?commandRow:(total<=1?-1:Math.Min(commandRow,total-2));
                    // The page follows the selection, and with no selection it returns to the
                    // first page.
                    _nativePlanPage=_nativePlanSelected<0?0:_nativePlanSelected/6;
                    _nativePlanMenuType=null;
                    _nativePlanMenuRow=-1;
                    return ModuleActionResult.Succeeded(addRow?"Nieuwe stint wordt direct hierna toegevoegd.":"Stint wordt verwijderd.");
                }
            }
            // Fixed identifiers map one-to-one to plan commands that act on the stored selection
            // rather than on a row in the identifier.
            string planCommand=null;
            switch(actionId??string.Empty)
            {
                case "native-command-box": planCommand="command-box"; break;
                case "native-command-save": planCommand="command-save"; break;
                case "native-command-push": planCommand="command-push"; break;
                case "native-command-normal": planCommand="command-normal"; break;
                case "native-plan-add": planCommand="add"; break;
                case "native-plan-delete": planCommand="delete"; break;
                case "native-plan-driver-next": planCommand="driver-next"; break;
                case "native-plan-minutes-down": planCommand="minutes-down"; break;
                case "native-plan-minutes-up": planCommand="minutes-up"; break;
                case "native-plan-pit-down": planCommand="pit-down"; break;
                case "native-plan-pit-up": planCommand="pit-up"; break;
                case "native-plan-tyres-next": planCommand="tyres-next"; break;
                case "native-plan-stock-down": planCommand="stock-down"; break;
                case "native-plan-stock-up": planCommand="stock-up"; break;
            }
            if(planCommand!=null)
            {
                EnsureInitialized();
                lock(_sync)
                {
                    RefreshNativePlanLocked();
                    if(!_nativePlan.Running)return ModuleActionResult.Failed("DalroLia-plan is nog niet verbonden.");
                    int total=Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Count")??0);
                    int index;
                    // Stock commands and command-* team instructions are not tied to a stint row,
                    // so they send index 0. An add with no selection appends at total. Otherwise
                    // it inserts after the selection: selection 3 with total 10 gives 4.
                    if(string.Equals(planCommand,"stock-down",StringComparison.Ordinal)||string.Equals(planCommand,"stock-up",StringComparison.Ordinal)||planCommand.StartsWith("command-",StringComparison.Ordinal))index=0;
                    else if(string.Equals(planCommand,"add",StringComparison.Ordinal))index=_nativePlanSelected<0?total:Math.Min(total,_nativePlanSelected+1);
                    else
                    {
                        // Every other command edits the selected row, which has to exist in the
                        // current plan.
                        index=_nativePlanSelected;
                        if(index<0||index>=total)return ModuleActionResult.Failed("Selecteer eerst een stintregel.");
                    }
                    if(!_nativePlan.QueueEdit(planCommand,index))
                    {
                        if(_context!=null&&_context.Logger!=null)_context.Logger.Warning("Planneractie geweigerd: "+actionId+" | status="+_nativePlan.Status);
                        return ModuleActionResult.Failed("Wijziging kon niet worden klaargezet.");
                    }
                    if(_context!=null&&_context.Logger!=null)_context.Logger.Information("Planneractie ontvangen: "+actionId+" | index="+index.ToString(CultureInfo.InvariantCulture)+" | status="+_nativePlan.Status);
                    // An add selects the new row and moves to its page. A delete clamps the
                    // selection as the row branch does, but leaves the page as it is. Other
                    // commands keep the selection.
                    if(string.Equals(planCommand,"add",StringComparison.Ordinal))
                    {
                        _nativePlanSelected=index;
                        _nativePlanPage=index/6;
                    }
                    else if(string.Equals(planCommand,"delete",StringComparison.Ordinal))_nativePlanSelected=total<=1?-1:Math.Min(index,total-2);
                    return ModuleActionResult.Succeeded(planCommand.StartsWith("command-",StringComparison.Ordinal)?"Teamopdracht wordt op beide Pitwalls bijgewerkt.":"Wijziging wordt automatisch opgeslagen.");
                }
            }
            if (actionId=="native-plan"||actionId=="native-plan-next"||actionId=="native-plan-previous")
            {
                EnsureInitialized();
                lock(_sync)
                {
                    if (actionId!="native-plan")
                    {
                        // The page count defaults to 1, and paging is clamped to 0..pages-1, so
                        // next and previous stop at the ends.
                        int pages=Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.Pages")??1);
                        _nativePlanPage=Math.Max(0,Math.Min(pages-1,_nativePlanPage+(actionId=="native-plan-next"?1:-1)));
                        // The cached packet and the check time are cleared before the refresh.
                        _nativePlanPacket=null;
                        _nativePlanCheck=DateTime.MinValue;
                        RefreshNativePlanLocked();
                        return ModuleActionResult.Succeeded("Stintpagina bijgewerkt.");
                    }
                    // Connecting when the plan is already running counts as success, not an error.
                    if (_nativePlan.Running)
                        return ModuleActionResult.Succeeded("De planner in SimHub is al met jullie teamplan verbonden.");
                    string code;
                    // Connecting needs a running module, a member profile with a name, and a
                    // stored code that loads from the credential vault.
                    if (!_running || _memberProfile==null || string.IsNullOrWhiteSpace(_memberProfile.Name) || !_credentialVault.TryLoad(out code))
                        return ModuleActionResult.Failed("Start Team Pitwall en sla je eigen coureursnaam en teamcode op.");
                    // When starting fails, the stored start error is shown if there is one, and a
                    // generic message otherwise.
                    return StartNativePlanLocked()
                        ?ModuleActionResult.Succeeded("DalroLia-stintplan verbinden...")
                        :ModuleActionResult.Failed(string.IsNullOrWhiteSpace(_nativePlanStartError)?"Planverbinding kon niet starten.":_nativePlanStartError);
                }
            }
            if (string.Equals(actionId,"open-planner-browser",StringComparison.Ordinal))
            {
                EnsureInitialized();
                lock(_sync)
                {
                    // Here only the existence of a stored code is checked, not whether it loads.
                    // The check is made under the lock, while the browser is started outside it.
                    if(_memberProfile==null||string.IsNullOrWhiteSpace(_memberProfile.Name)||!_credentialVault.Exists)
                        return ModuleActionResult.Failed("Sla eerst je eigen coureursnaam en teamcode op.");
                }
                try
                {
                    // UseShellExecute hands the address to the system's default handler. Any
                    // exception from that call becomes a failed result.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName="https://team-planner.example/planner/connect",
                        UseShellExecute=true
                    });
                    return ModuleActionResult.Succeeded("Browser geopend. Bevestig alleen de code die je daar zelf ziet.");
                }
                catch(Exception)
                {
                    return ModuleActionResult.Failed("De browser kon niet worden geopend.");
                }
            }
            // Everything below needs a running module, and its comparisons ignore case, unlike the
            // ordinal matching above.
            EnsureInitialized();
            lock (_sync)
            {
                if (!_running)
                    return ModuleActionResult.Failed("Schakel Team Pitwall eerst in.");
                if(string.Equals(actionId,"toggle-live-pitwall",StringComparison.OrdinalIgnoreCase))
                    return ToggleLivePitwallLocked();
                if (string.Equals(actionId,"toggle-local-server",StringComparison.OrdinalIgnoreCase))
                {
                    // The server package status is detected again from the application base
                    // directory each time the server is toggled.
                    _serverPackage=TeamPitwallLocalServerPackageStatus.Detect(AppDomain.CurrentDomain.BaseDirectory);
                    if (_serverHost.Running)
                    {
                        // Live speed is stopped before the server. The state is then rebuilt for
                        // the selected team, and the sequence and automatic mode are reset, so no
                        // data from the test server stays behind.
                        StopLiveSpeedLocked();
                        _serverHost.Stop();
                        _state=NewState(_selectedTeamId);
                        _sequence=0;
                        _automaticMode.Reset();
                        _context.Logger.Information("Lokale Team Pitwall-testserver gestopt.");
                        return ModuleActionResult.Succeeded("Lokale testserver is volledig gestopt.");
                    }
                    if (!_serverPackage.Ready)
                        return ModuleActionResult.Failed(_serverPackage.Message);
                    string message;
                    // Start reports its failure text through the out parameter, and that text is
                    // returned as is.
                    if (!_serverHost.Start(_serverPackage.PackageDirectory,_selectedTeamId,out message))
                        return ModuleActionResult.Failed(message);
                    _context.Logger.Information("Lokale Team Pitwall-testserver gestart op 127.0.0.1.");
                    return ModuleActionResult.Succeeded("Lokale testserver is actief op deze computer.");
                }
                if (string.Equals(actionId, "toggle-live-speed", StringComparison.OrdinalIgnoreCase))
                {
                    return ToggleLiveSpeedLocked();
                }
                // An active local coordinator test blocks clearing and feed tests. The three
                // toggles above are handled before this check.
                if(_localCoordinatorForTest!=null&&_localCoordinatorForTest.Enabled)
                    return ModuleActionResult.Failed("Stop eerst de lokale coördinatorproef.");
                if (string.Equals(actionId,"clear-local-feed",StringComparison.OrdinalIgnoreCase))
                {
                    // Clearing is refused while a live telemetry session is running.
                    if(_liveSpeedSession!=null&&_liveSpeedSession.Running)
                        return ModuleActionResult.Failed("Stop eerst de live telemetrie.");
                    _state.Reset();
                    _sequence=0;
                    _automaticMode.Reset();
                    _context.Logger.Information("Lokale Team Pitwall-testdata gewist.");
                    return ModuleActionResult.Succeeded("Lokale testdata is gewist.");
                }
                // Any identifier that is still unmatched is rejected here.
                if (!string.Equals(actionId,"test-local-feed",StringComparison.OrdinalIgnoreCase))
                    return ModuleActionResult.Failed("Onbekende of ongeldige actie.");
                // With the test server running, the feed test goes through it, but not while live
                // telemetry is running.
                if (_serverHost.Running)
                {
                    if (_liveSpeedSession != null && _liveSpeedSession.Running)
                        return ModuleActionResult.Failed("Stop eerst de live telemetrie.");
                    return RunLocalServerFeedTestLocked();
                }
                // Geïntegreerde telemetrieproef: er wordt geen server gestart.
                DateTime now=DateTime.UtcNow;
                // Drivers and cars each get their own consecutive sequence number, with drivers
                // first. For example, a sequence of 7 gives 8 and 9.
                long driversSequence=++_sequence;
                long carsSequence=++_sequence;
                string error;
                if(!_state.TryApplyPacket(DataPacket(driversSequence,_selectedTeamId),now,out error))return ModuleActionResult.Failed("Lokale rijderdata werd geweigerd: "+error);
                // If the car list is refused, the state is reset so that the driver data just
                // applied does not stay on its own.
                if(!_state.TryApplyPacket(CarsPacket(carsSequence,_selectedTeamId),now,out error))
                {
                    _state.Reset();
                    return ModuleActionResult.Failed("Lokale autolijst werd geweigerd: "+error);
                }
                // A successful sample feed is reported to automatic mode as an observed remote
                // team feed.
                _automaticMode.ObserveRemoteTeamFeed(true);
                _context.Logger.Information("Lokale Team Pitwall-voorbeeldfeed gecontroleerd.");
                return ModuleActionResult.Succeeded("Lokale voorbeeldfeed werkt. Server blijft uit.");
            }
        }
    }
}
