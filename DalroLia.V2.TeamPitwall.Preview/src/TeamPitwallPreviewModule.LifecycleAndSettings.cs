/*
 * Runs the module's lifecycle and the settings the user sees for the team pitwall and planner.
 * Initialize builds every store, vault and helper from the host context. Start marks the module
 * running and starts the native planner and the online team feed, and Stop tears these down and
 * resets the estimators. All mutable state is shared under the _sync lock, and each settings
 * change follows the same order inside it: stop the affected live parts, persist the new value,
 * clear the native plan, then restart what the new value needs. Start and the choice and secret
 * setters call EnsureInitialized before doing any work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule : IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink
    {
        /// <summary>
        /// Names of every property the module publishes: the contract's logical names first, then
        /// the native plan view names.
        /// </summary>
        public System.Collections.Generic.IList<string> PropertyNames
        {
            get
            {
                // A new list is built on each read, so a caller that changes the returned list
                // does not change either source list.
                List<string> names = new List<string>(TeamPitwallPropertyContract.LogicalNames);
                names.AddRange(NativePlanView.Names());
                return names;
            }
        }

        /// <summary>
        /// Binds the module to a host context and rebuilds all per-context state. The module is
        /// left stopped; Start must be called afterwards.
        /// </summary>
        public void Initialize(IModuleContext context)
        {
            if (context == null) throw new ArgumentNullException("context");

            // Anything still running from an earlier context is stopped first, so calling
            // Initialize again does not leave old feeds, the old server host or the old
            // coordinator running.
            lock (_sync)
            {
                ClearNativePlanLocked();
                StopOnlineTeamFeedLocked();
                StopLiveSpeedLocked();
                // The old host is stopped here because a new instance replaces the field a few
                // lines below.
                if (_serverHost != null) _serverHost.Stop();
                StopLocalCoordinatorLocked();
                _context = context;
                // Stays null when the context does not also implement the content telemetry reader
                // interface.
                _contentTelemetry = context as IModuleContentTelemetryReader;
                // The data directory must exist before the decision journal and the track map
                // image paths below point into it.
                Directory.CreateDirectory(context.DataDirectory);
                _nativePlanDecisionJournal = new PlannerDecisionJournal(context.DataDirectory);
                // One PNG path per slot, numbered from zero, e.g. slot 2 becomes
                // team-trackmap-2.png inside the data directory.
                for (int i = 0; i < _remoteTrackMapImagePaths.Length; i++)
                    _remoteTrackMapImagePaths[i] = Path.Combine(context.DataDirectory, "team-trackmap-" + i.ToString(CultureInfo.InvariantCulture) + ".png");
                _onlineTrackMapGeometry = string.Empty;
                _renderedTrackMapSignature = string.Empty;
                _settingsStore = new TeamPitwallPreviewSettingsStore(context.ConfigurationDirectory, context.Logger);
                _driverShareSettingsStore = new TeamPitwallDriverShareSettingsStore(context.ConfigurationDirectory);
                _credentialVault = new TeamPitwallCredentialVault(context.ConfigurationDirectory, context.Logger);
                _plannerVault = new PlannerInvitationVault(context.ConfigurationDirectory);
                // The member profile and pit stop memory are optional. If either constructor
                // throws, the field stays null and later code has to check for null before using
                // it.
                try { _memberProfile = new TeamMemberProfile(context.ConfigurationDirectory); }
                catch { _memberProfile = null; }
                try { _pitStopMemoryStore = new PitStopMemoryStore(context.ConfigurationDirectory); }
                catch { _pitStopMemoryStore = null; }
                _serverPackage = TeamPitwallLocalServerPackageStatus.Detect(AppDomain.CurrentDomain.BaseDirectory);
                _serverHost = new TeamPitwallLocalServerPreviewHost();
                _liveSpeedSession = new TeamPitwallLiveSpeedSession();
                // Persisted choices are restored here: the selected team, the planner automation
                // mode and the minimum driver minutes.
                _selectedTeamId = _settingsStore.Load();
                _plannerAutomationMode = _settingsStore.LoadPlannerMode();
                _minimumDriverMinutes = _driverShareSettingsStore.Load();
                // Fresh state for the restored team; the latest team cars are dropped and the
                // sequence restarts at zero.
                _state = NewState(_selectedTeamId);
                _latestTeamCars = null;
                _running = false;
                _sequence = 0;
                _automaticMode.Reset();
                _virtualEnergyEstimator.Reset();
                _fuelRatioEstimator.Reset();
                // On failure the driver time tracker stays null, but the comparison tracker below
                // falls back to an in-memory instance built without the configuration directory.
                try { _nativeDriverTimeTracker = new NativePlanDriverTimeTracker(context.ConfigurationDirectory); }
                catch { _nativeDriverTimeTracker = null; }
                try { _nativePlanDriverComparison = new NativePlanDriverComparisonTracker(context.ConfigurationDirectory); }
                catch { _nativePlanDriverComparison = new NativePlanDriverComparisonTracker(); }
            }

            // Logged after the lock is released, through the context that was just stored.
            _context.Logger.Information("DalroLia Team Pitwall/Planner geïnitialiseerd.");
        }

        /// <summary>
        /// Throws through EnsureInitialized if Initialize has not run. _running is set before the
        /// planner and feed start, under the same lock.
        /// </summary>
        public void Start()
        {
            EnsureInitialized();

            lock (_sync)
            {
                _running = true;
                StartNativePlanLocked();
                StartOnlineTeamFeedLocked();
            }

            _context.Logger.Information("DalroLia Team Pitwall/Planner gestart.");
        }

        /// <summary>
        /// Works even before Initialize: the server host, state and trackers are null-checked, and
        /// the log line is skipped when there is no context.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                ClearNativePlanLocked();
                StopOnlineTeamFeedLocked();
                StopLiveSpeedLocked();
                if (_serverHost != null) _serverHost.Stop();
                StopLocalCoordinatorLocked();
                // Clearing _running makes GetHealth report Stopped from now on.
                _running = false;
                _sequence = 0;
                if (_state != null) _state.Reset();
                _automaticMode.Reset();
                _virtualEnergyEstimator.Reset();
                _fuelRatioEstimator.Reset();
                // Both trackers are flushed last, after the feeds that update them have stopped.
                if (_nativeDriverTimeTracker != null) _nativeDriverTimeTracker.Flush();
                if (_nativePlanDriverComparison != null) _nativePlanDriverComparison.Flush();
            }

            if (_context != null)
            {
                _context.Logger.Information("Team Pitwall-proefmodule gestopt en testdata gewist.");
            }
        }

        /// <summary>
        /// Picks one message in a fixed order of precedence: stopped, live speed running, live
        /// speed degraded, local test server running, local coordinator enabled, and otherwise the
        /// automatic mode summary.
        /// </summary>
        public ModuleHealth GetHealth()
        {
            lock (_sync)
            {
                if (!_running)
                {
                    return ModuleHealth.Stopped(ServerStatusText());
                }

                if (_liveSpeedSession != null && _liveSpeedSession.Running)
                {
                    return ModuleHealth.Healthy(WithPitPassageStatus(_liveSpeedSession.StatusText));
                }

                // The module is reported as Degraded only when the live speed session is not
                // running and its status text contains the phrase checked here. Any other text
                // falls through to the later checks.
                if (_liveSpeedSession != null && _liveSpeedSession.StatusText.Contains("vijf fouten"))
                {
                    return new ModuleHealth
                    {
                        State = ModuleHealthState.Degraded,
                        Message = _liveSpeedSession.StatusText
                    };
                }

                if (_serverHost != null && _serverHost.Running)
                {
                    return ModuleHealth.Healthy("Lokale testserver actief op 127.0.0.1. Alleen deze computer heeft toegang.");
                }

                if (_localCoordinatorForTest != null && _localCoordinatorForTest.Enabled)
                {
                    return ModuleHealth.Healthy(TeamPitwallTeamNames.DisplayName(_selectedTeamId) + " • lokale coördinatorproef: " + _localCoordinatorForTest.Connection.StatusText + ".");
                }

                return ModuleHealth.Healthy(TeamPitwallTeamNames.DisplayName(_selectedTeamId) + " • automatische modus: " + _automaticMode.StatusText + WithPitPassageStatus(". " + ServerStatusText()));
            }
        }

        /// <summary>
        /// Appends the pit passage summary on a new line only while it is between 0 and 3 seconds
        /// old. E.g. a summary set 2 s ago is appended, one set 4 s ago is not, and a timestamp in
        /// the future (negative age) is ignored.
        /// </summary>
        private string WithPitPassageStatus(string text)
        {
            double ageSeconds = (DateTime.UtcNow - _pitPassageUiUtc).TotalSeconds;
            return string.IsNullOrEmpty(_pitPassageUiSummary) || ageSeconds < 0d || ageSeconds > 3d
                ? text
                : text + Environment.NewLine + _pitPassageUiSummary;
        }

        /// <summary>
        /// Builds a new list on each call without taking the lock: three fixed actions, then the
        /// optional browser planner action, then the native plan actions.
        /// </summary>
        public IList<ModuleAction> GetActions()
        {
            List<ModuleAction> actions = new List<ModuleAction>
            {
                new ModuleAction
                {
                    ActionId = "test-local-feed",
                    Title = "Lokale voorbeeldfeed",
                    Description = "Vult de pagina uitsluitend met veilige lokale testdata.",
                    ButtonLabel = "Test lokale feed",
                    RequiresOnline = false,
                    IsTestAction = true
                },
                new ModuleAction
                {
                    ActionId = "toggle-live-pitwall",
                    Title = "4. Team Pitwall verbinden",
                    Description = "Verbind live LMU-data en de planner nadat team, naam en teamcode zijn opgeslagen.",
                    ButtonLabel = "Team Pitwall verbinden",
                    RequiresOnline = false,
                    IsTestAction = false
                },
                new ModuleAction
                {
                    ActionId = "clear-local-feed",
                    Title = "Testdata wissen",
                    Description = "Verwijdert uitsluitend de lokale Team Pitwall-testdata.",
                    ButtonLabel = "Testdata wissen",
                    RequiresOnline = false,
                    IsTestAction = false
                }
            };

            actions.Add(new ModuleAction
            {
                ActionId = "open-planner-browser",
                Title = "Optioneel: browser voor engineer",
                Description = "Alleen voor een engineer op afstand. De planner in SimHub heeft dit niet nodig.",
                ButtonLabel = "Browserplanner openen",
                RequiresOnline = false,
                IsTestAction = false
            });

            // Its description and button label come from the native plan's current status, so the
            // label changes with whether the plan is running.
            actions.Add(new ModuleAction
            {
                ActionId = "native-plan",
                Title = "5. Planner in SimHub",
                Description = _nativePlan.Status,
                ButtonLabel = _nativePlan.Running ? "Planner verbonden" : "Opnieuw verbinden",
                RequiresOnline = false,
                IsTestAction = false
            });
            // These two actions page through the planned stints six at a time. Their ids start
            // with "native-plan-", so ExecuteAction records their outcome as interaction status.
            actions.Add(new ModuleAction
            {
                ActionId = "native-plan-previous",
                Title = "Vorige stints",
                Description = "Toon de vorige zes geplande stints op de Pitwall.",
                ButtonLabel = "Vorige 6",
                RequiresOnline = false,
                IsTestAction = false
            });
            actions.Add(new ModuleAction
            {
                ActionId = "native-plan-next",
                Title = "Volgende stints",
                Description = "Toon de volgende zes geplande stints op de Pitwall.",
                ButtonLabel = "Volgende 6",
                RequiresOnline = false,
                IsTestAction = false
            });

            return actions;
        }

        /// <summary>
        /// Offers ten team options. The stored values run Team-Enduro1 to Team-Enduro10 and the
        /// display names run Team 1 to Team 10. The current value is _selectedTeamId, read under
        /// the lock.
        /// </summary>
        public IList<ModuleChoiceSetting> GetChoiceSettings()
        {
            lock (_sync)
            {
                List<ModuleChoiceOption> options = new List<ModuleChoiceOption>();
                for (int teamNumber = 1; teamNumber <= 10; teamNumber++)
                {
                    options.Add(new ModuleChoiceOption
                    {
                        Value = "Team-Enduro" + teamNumber,
                        DisplayName = "Team " + teamNumber
                    });
                }

                return new List<ModuleChoiceSetting>
                {
                    new ModuleChoiceSetting
                    {
                    SettingId = "team",
                    Title = "1. Team kiezen",
                    Description = "Kies het Team-nummer waarin je samen gaat rijden.",
                    Value = _selectedTeamId,
                    Options = options
                    }
                };
            }
        }

        /// <summary>
        /// A single numeric setting. Zero means no fixed minimum, so the planner waits for the LMU
        /// rule.
        /// </summary>
        public IList<ModuleSetting> GetSettings()
        {
            lock (_sync)
            {
                return new List<ModuleSetting>
                {
                    new ModuleSetting
                    {
                        SettingId = "MINIMUM_DRIVER_MINUTES",
                        Title = "Minimumrijtijd per coureur",
                        Description = "0 = LMU-regel gebruiken zodra die betrouwbaar beschikbaar is; anders blijft de regel onbekend.",
                        Minimum = 0,
                        Maximum = 360,
                        Step = 1,
                        Value = _minimumDriverMinutes,
                        Suffix = " min"
                    }
                };
            }
        }

        /// <summary>
        /// Accepts only MINIMUM_DRIVER_MINUTES, compared without case. NaN, infinities and values
        /// outside 0 to 360 are rejected before the lock is taken.
        /// </summary>
        public ModuleActionResult SetSetting(string settingId, double value)
        {
            if (!string.Equals(settingId, "MINIMUM_DRIVER_MINUTES", StringComparison.OrdinalIgnoreCase))
                return ModuleActionResult.Failed("Onbekende Team Pitwall-instelling.");
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0d || value > 360d)
                return ModuleActionResult.Failed("Minimumrijtijd moet tussen 0 en 360 minuten staan.");
            lock (_sync)
            {
                try
                {
                    // Stored with one decimal even though the UI step is 1. E.g. 45.26 is saved as
                    // 45.3 and shown as "45.3"; 0.04 rounds to 0 and takes the "no minimum"
                    // message.
                    _minimumDriverMinutes = Math.Round(value, 1);
                    _driverShareSettingsStore.Save(_minimumDriverMinutes);
                    return ModuleActionResult.Succeeded(_minimumDriverMinutes <= 0d
                        ? "Geen minimumrijtijd gegokt. De planner gebruikt alleen een betrouwbare LMU-regel zodra die beschikbaar is."
                        : "Minimumrijtijd opgeslagen: " + _minimumDriverMinutes.ToString("0.#", CultureInfo.InvariantCulture) + " minuten.");
                }
                catch (Exception exception)
                {
                    // The in-memory value has already changed by the time Save can throw, so on
                    // failure memory and disk can hold different values.
                    _context.Logger.Error("Minimumrijtijd kon niet worden opgeslagen.", exception);
                    return ModuleActionResult.Failed("Minimumrijtijd kon niet veilig worden opgeslagen.");
                }
            }
        }

        /// <summary>
        /// Handles two choice ids: planner-automation and team. Any other id fails without side
        /// effects.
        /// </summary>
        public ModuleActionResult SetChoiceSetting(string settingId, string value)
        {
            EnsureInitialized();
            if (string.Equals(settingId, "planner-automation", StringComparison.OrdinalIgnoreCase))
            {
                if (!TeamPitwallPreviewSettingsStore.IsAllowedPlannerMode(value))
                    return ModuleActionResult.Failed("Kies een geldige plannerautomatisering.");
                lock (_sync)
                {
                    try
                    {
                        // The mode is persisted before the field is assigned, so a failed save
                        // leaves the in-memory mode unchanged.
                        _settingsStore.SavePlannerMode(value);
                        _plannerAutomationMode = value;
                        // Resetting the fingerprint makes the next automatic planner pass treat
                        // its input as new under the new mode.
                        _nativePlanLastAutomaticFingerprint = null;
                        // Only the exact value "auto-safe" gets the automatic message; every other
                        // allowed mode gets the review message.
                        return ModuleActionResult.Succeeded(value == "auto-safe"
                            ? "Veilig automatisch actief. Twijfelgevallen blijven altijd ter controle staan."
                            : "Plannerwijzigingen worden eerst ter controle aangeboden.");
                    }
                    catch (Exception exception)
                    {
                        if (_context != null && _context.Logger != null) _context.Logger.Error("Plannerautomatisering kon niet worden opgeslagen.", exception);
                        return ModuleActionResult.Failed("Plannerautomatisering kon niet veilig worden opgeslagen.");
                    }
                }
            }
            if (!string.Equals(settingId, "team", StringComparison.OrdinalIgnoreCase))
            {
                return ModuleActionResult.Failed("Onbekende of ongeldige Team Pitwall-instelling.");
            }

            // Checked before any teardown, so an invalid team stops nothing.
            if (!TeamPitwallPreviewSettingsStore.IsAllowedTeam(value))
            {
                return ModuleActionResult.Failed("Kies Team 1 tot en met Team 10.");
            }

            lock (_sync)
            {
                try
                {
                    // Live speed, the test server and the coordinator are stopped before the save.
                    // If Save throws, they stay stopped while _selectedTeamId keeps the old team.
                    StopLiveSpeedLocked();
                    if (_serverHost != null && _serverHost.Running) _serverHost.Stop();
                    StopLocalCoordinatorLocked();
                    _settingsStore.Save(value);
                    StopOnlineTeamFeedLocked();
                    ClearNativePlanLocked();
                    _selectedTeamId = value;
                    // New state and sequence for the new team. Only the native plan and the online
                    // feed are restarted; live speed, the server and the coordinator are not.
                    _state = NewState(_selectedTeamId);
                    _sequence = 0;
                    _automaticMode.Reset();
                    StartNativePlanLocked();
                    StartOnlineTeamFeedLocked();
                    _context.Logger.Information("Team Pitwall-teamkeuze lokaal opgeslagen: " + _selectedTeamId);
                    return ModuleActionResult.Succeeded("Teamkeuze opgeslagen: " + TeamPitwallTeamNames.DisplayName(_selectedTeamId) + ".");
                }
                catch (Exception exception)
                {
                    _context.Logger.Error("Team Pitwall-teamkeuze kon niet worden opgeslagen.", exception);
                    return ModuleActionResult.Failed("De teamkeuze kon niet veilig worden opgeslagen.");
                }
            }
        }

        /// <summary>
        /// Returns one of four texts: no stored invitation, an unreadable or expired one, one for
        /// another team, or a summary of a valid one. Each text ends with a browser hint.
        /// </summary>
        private string PlannerAccessDescription()
        {
            string suffix = PlannerBrowserEnabled ? " Open de teamplanner en bevestig daarna je browsercode." : " Online openen is nog in voorbereiding.";
            if (_plannerVault == null || !_plannerVault.Exists) return "Plak de persoonlijke planneruitnodiging van de beheerder. De inhoud wordt nooit getoond." + suffix;
            PlannerInvitation invitation;
            if (!_plannerVault.TryLoad(DateTime.UtcNow, out invitation)) return "Opgeslagen uitnodiging is verlopen of niet leesbaar. Vraag een nieuwe uitnodiging." + suffix;
            if (!string.Equals(invitation.TeamId, _selectedTeamId, StringComparison.Ordinal)) return "Opgeslagen uitnodiging hoort bij een ander team en wordt hier niet gebruikt." + suffix;
            // A Role of "PITWALL" reads as view-only; any other role reads as planner editing. The
            // expiry is shown in local time in a fixed day-month hour:minute format.
            return "Opgeslagen voor dit team: " + (invitation.Role == "PITWALL" ? "alleen kijken" : "planner bewerken") + ". Geldig tot " + invitation.ExpiresUtc.ToLocalTime().ToString("dd-MM HH:mm", CultureInfo.InvariantCulture) + ". Servercontrole blijft vereist." + suffix;
        }

        /// <summary>
        /// HasValue for the team code reflects whether the credential vault holds a stored value.
        /// The browser code field never reports a stored value, because it is not kept as a
        /// setting.
        /// </summary>
        public IList<ModuleSecretSetting> GetSecretSettings()
        {
            lock (_sync)
            {
                List<ModuleSecretSetting> settings = new List<ModuleSecretSetting>
                {
                new ModuleSecretSetting
                {
                    SettingId = "team-access",
                    Title = "3. Teamcode opslaan",
                    Description = "Gebruik de afgesproken teamcode. Alle teamleden vullen exact dezelfde code in.",
                    HasValue = _credentialVault != null && _credentialVault.Exists,
                    MaximumLength = 128,
                    SaveButtonLabel = "Veilig opslaan",
                    ClearButtonLabel = "Verwijderen"
                }
                };
                settings.Add(new ModuleSecretSetting
                {
                    SettingId = "planner-browser-code",
                    Title = "Optioneel: browsercode engineer",
                    Description = "Alleen gebruiken voor een externe engineer. " + _plannerApprovalStatus,
                    MaximumLength = 14,
                    HasValue = false,
                    SaveButtonLabel = "Deze browser toestaan",
                    ClearButtonLabel = "—"
                });
                return settings;
            }
        }

        public ModuleActionResult SetSecretSetting(string settingId, string value)
        {
            EnsureInitialized();
            // The code is normalised before the lock is taken; an ArgumentException from
            // normalising becomes a user message.
            if (string.Equals(settingId, "planner-browser-code", StringComparison.Ordinal))
            {
                string code;
                try { code = PlannerBrowserApproval.NormalizeCode(value); }
                catch (ArgumentException) { return ModuleActionResult.Failed("Gebruik de 12 tekens uit je eigen browser."); }
                string teamAccessDocument;
                lock (_sync)
                {
                    // Only one browser approval may run at a time. The busy flag set below blocks
                    // a second request until it is cleared again.
                    if (_plannerApprovalBusy) return ModuleActionResult.Failed("Er loopt al een browserkoppeling. Wacht even.");
                    string teamCode;
                    // An approval needs a member profile with a non-blank name and a team code
                    // that loads from the vault.
                    if (_memberProfile == null || string.IsNullOrWhiteSpace(_memberProfile.Name) || !_credentialVault.TryLoad(out teamCode))
                        return ModuleActionResult.Failed("Sla eerst je eigen coureursnaam en teamcode op.");
                    // The access document is built under the lock, so the background work uses the
                    // team and code as they were at request time.
                    teamAccessDocument = _memberProfile.AccessDocument("DalroLia-Live", _selectedTeamId, TeamMemberProfile.TeamToken(teamCode));
                    _plannerApprovalBusy = true;
                    _plannerApprovalStatus = "Browserkoppeling wordt gecontroleerd…";
                }
                // The approval runs on a thread pool thread, so this call returns before the
                // approval has finished; its progress shows in _plannerApprovalStatus.
                ThreadPool.QueueUserWorkItem(delegate (object state) { ApproveBrowser(teamAccessDocument, code); });
                return ModuleActionResult.Succeeded("Koppeling wordt op de achtergrond gecontroleerd. Kijk in je browser voor de bevestiging.");
            }

            if (string.Equals(settingId, "planner-access", StringComparison.Ordinal))
            {
                lock (_sync)
                {
                    try
                    {
                        // Parse checks the invitation first. A FormatException leaves the stored
                        // invitation untouched, because Save runs only after parsing and the team
                        // check succeed.
                        PlannerInvitation invitation = PlannerInvitation.Parse(value, DateTime.UtcNow);
                        if (!string.Equals(invitation.TeamId, _selectedTeamId, StringComparison.Ordinal))
                            return ModuleActionResult.Failed("Deze uitnodiging hoort bij een ander team. Kies eerst het juiste team.");
                        _plannerVault.Save(value, DateTime.UtcNow);
                        // The native plan is cleared after the new invitation is saved.
                        ClearNativePlanLocked();
                        return ModuleActionResult.Succeeded(PlannerBrowserEnabled
                            ? "Planneruitnodiging beveiligd opgeslagen. Open de teamplanner en bevestig je browsercode."
                            : "Planneruitnodiging beveiligd opgeslagen. De online plannerkoppeling is nog in voorbereiding.");
                    }
                    catch (FormatException) { return ModuleActionResult.Failed("De planneruitnodiging is ongeldig of verlopen. Bestaande toegang blijft behouden."); }
                    catch (Exception) { return ModuleActionResult.Failed("Planner-toegang kon niet veilig worden opgeslagen."); }
                }
            }

            if (!string.Equals(settingId, "team-access", StringComparison.Ordinal))
            {
                return ModuleActionResult.Failed("Onbekende Team Pitwall-toegang.");
            }

            // The lock sits inside the try, so the lock is released before any exception is
            // logged. Any ArgumentException from this block is reported with the length message.
            try
            {
                lock (_sync)
                {
                    StopLiveSpeedLocked();
                    StopLocalCoordinatorLocked();
                    // The live parts that depend on the old code are stopped before the new code
                    // is saved; then the native plan and the feed restart with it.
                    _credentialVault.Save(value);
                    ClearNativePlanLocked();
                    StopOnlineTeamFeedLocked();
                    StartNativePlanLocked();
                    StartOnlineTeamFeedLocked();
                }
                _context.Logger.Information("Team Pitwall-toegang beveiligd opgeslagen.");
                return ModuleActionResult.Succeeded("Teamtoegang is veilig opgeslagen.");
            }
            catch (ArgumentException)
            {
                return ModuleActionResult.Failed("Gebruik minimaal 8 en maximaal 128 tekens.");
            }
            catch (Exception exception)
            {
                _context.Logger.Error("Team Pitwall-toegang kon niet worden opgeslagen.", exception);
                return ModuleActionResult.Failed("De teamtoegang kon niet veilig worden opgeslagen.");
            }
        }

        /// <summary>
        /// Deleting the invitation leaves the team code alone. Deleting the team code stops the
        /// feeds and clears the plan without restarting them.
        /// </summary>
        public ModuleActionResult ClearSecretSetting(string settingId)
        {
            EnsureInitialized();
            if (string.Equals(settingId, "planner-access", StringComparison.Ordinal))
            {
                lock (_sync)
                {
                    try
                    {
                        _plannerVault.Delete();
                        ClearNativePlanLocked();
                        return ModuleActionResult.Succeeded("Lokale planner-toegang verwijderd. De gewone teamtoegang blijft behouden.");
                    }
                    catch (Exception) { return ModuleActionResult.Failed("Planner-toegang kon niet worden verwijderd."); }
                }
            }

            if (!string.Equals(settingId, "team-access", StringComparison.Ordinal))
            {
                return ModuleActionResult.Failed("Onbekende Team Pitwall-toegang.");
            }

            try
            {
                lock (_sync)
                {
                    StopLiveSpeedLocked();
                    StopLocalCoordinatorLocked();
                    _credentialVault.Delete();
                    ClearNativePlanLocked();
                    StopOnlineTeamFeedLocked();
                }
                _context.Logger.Information("Opgeslagen Team Pitwall-toegang verwijderd.");
                return ModuleActionResult.Succeeded("Teamtoegang is verwijderd.");
            }
            catch (Exception exception)
            {
                _context.Logger.Error("Team Pitwall-toegang kon niet worden verwijderd.", exception);
                return ModuleActionResult.Failed("De teamtoegang kon niet veilig worden verwijderd.");
            }
        }


        /// <summary>
        /// Drops the cached frame properties after every action, whether it succeeded or failed.
        /// </summary>
        public ModuleActionResult ExecuteAction(string actionId)
        {
            ModuleActionResult result = ExecuteActionCore(actionId);
            lock (_sync) _frameProperties = null;
            // Only native plan and native command actions leave an interaction status. A failure
            // message is shown; a success or a null result clears the status to empty. Either way
            // the status expires 12 seconds after the action.
            if (actionId != null && (actionId.StartsWith("native-plan-", StringComparison.Ordinal) || actionId.StartsWith("native-command-", StringComparison.Ordinal)))
            {
                lock (_sync)
                {
                    _nativePlanInteractionStatus = result != null && !result.Success ? result.Message : string.Empty;
                    _nativePlanInteractionUntilUtc = DateTime.UtcNow.AddSeconds(12);
                }
            }
            return result;
        }
    }
}
