/*
 * Manages this module's lifecycle, health report, action list and the numeric, choice and secret
 * settings. It also records brake zones from track-map updates. Initialize builds the stores,
 * trackers and hosts under the _sync lock, and every later entry point takes that lock before
 * touching shared fields. Start, SetChoiceSetting, SetSecretSetting and ClearSecretSetting call
 * EnsureInitialized first, so Initialize has to run before them. Team, team-code and invitation
 * changes follow one pattern: stop the live pieces, persist the new value, then restart the native
 * plan and online team feed where the branch calls for it. Browser approval is the one step that
 * runs outside the lock, on a thread-pool work item.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Protocol;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule : IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink
    {
        /// <summary>
        /// Reads the environment variable on every access instead of caching it, so a change takes
        /// effect at the next read. Only the exact value "1" enables the browser planner; "true", "
        /// 1" or an unset variable all give false.
        /// </summary>
        private static bool PlannerBrowserEnabled
        {
            get { return Environment.GetEnvironmentVariable("DALROLIA_PLANNER_HUB_PAIRING") == "1"; }
        }

        /// <summary>
        /// Builds a new manifest object on every read, so a caller that changes the returned
        /// instance does not affect later reads.
        /// </summary>
        public ModuleManifest Manifest
        {
            get
            {
                return new ModuleManifest
                {
                    SchemaVersion = 1,
                    ModuleId = "dalrolia.v2.teampitwall-preview",
                    DisplayName = "DalroLia Team Pitwall/Planner",
                    Version = "0.60.10",
                    MinimumHubVersion = "0.7.41",
                    EntryAssembly = "RC2.TeamPitwall.Preview.dll",
                    ReleaseChannel = "stable",
                    PackageType = "module"
                };
            }
        }

        public bool DefaultEnabled { get { return false; } }

        /// <summary>
        /// Returns a new list on each call with the contract's logical names first and the native
        /// plan view names after them. The code does not remove duplicates across the two sources.
        /// </summary>
        public IList<string> PropertyNames
        {
            get
            {
                List<string> names = new List<string>(TeamPitwallPropertyContract.LogicalNames);
                names.AddRange(NativePlanView.Names());
                return names;
            }
        }

        /// <summary>
        /// Can run again on a module that is already set up, so it first tears down the plan,
        /// online feed, live speed session, local server and local coordinator. Only then does it
        /// replace the context, stores and trackers. All of this happens under _sync, so no other
        /// entry point sees a half-built state.
        /// </summary>
        public void Initialize(IModuleContext context)
        {
            if (context == null) throw new ArgumentNullException("context");

            lock (_sync)
            {
                // The teardown runs while _context and the old hosts are still in place, so the
                // stop helpers act on the previous session's objects and not on the ones built
                // below.
                ClearNativePlanLocked();
                StopOnlineTeamFeedLocked();
                StopLiveSpeedLocked();
                if (_serverHost != null) _serverHost.Stop();
                StopLocalCoordinatorLocked();
                _context = context;
                // Stays null when the host context does not implement the content telemetry
                // interface; the cast does not throw.
                _contentTelemetry = context as IModuleContentTelemetryReader;
                Directory.CreateDirectory(context.DataDirectory);
                // Fills eight fixed overlay image paths, indexes 0 through 7. For example, overlay
                // 3 becomes "team-trackmap-3.png" inside the data directory, formatted with the
                // invariant culture so the digit is the same on every locale.
                for (int overlay = 0; overlay < 8; overlay++)
                {
                    _remoteTrackMapImagePaths[overlay] = Path.Combine(context.DataDirectory, "team-trackmap-" + overlay.ToString(CultureInfo.InvariantCulture) + ".png");
                }
                // Clears geometry and the rendered signature so nothing from an earlier session
                // carries into this one.
                _onlineTrackMapGeometry = string.Empty;
                _renderedTrackMapSignature = string.Empty;
                _settingsStore = new TeamPitwallPreviewSettingsStore(context.ConfigurationDirectory, context.Logger);
                _driverShareSettingsStore = new TeamPitwallDriverShareSettingsStore(context.ConfigurationDirectory);
                _credentialVault = new TeamPitwallCredentialVault(context.ConfigurationDirectory, context.Logger);
                _plannerVault = new PlannerInvitationVault(context.ConfigurationDirectory);
                // The member profile and the pit-stop memory store are optional. If either
                // constructor throws, the field is left null, and later code checks for that:
                // UpdateTrackMap returns early without a memory store, and browser approval
                // refuses without a profile.
                try
                {
                    _memberProfile = new TeamMemberProfile(context.ConfigurationDirectory);
                }
                catch (Exception)
                {
                    _memberProfile = null;
                }
                try
                {
                    _pitStopMemoryStore = new PitStopMemoryStore(context.ConfigurationDirectory);
                }
                catch (Exception)
                {
                    _pitStopMemoryStore = null;
                }
                _serverPackage = TeamPitwallLocalServerPackageStatus.Detect(AppDomain.CurrentDomain.BaseDirectory);
                _serverHost = new TeamPitwallLocalServerPreviewHost();
                _liveSpeedSession = new TeamPitwallLiveSpeedSession();
                // The saved team has to be loaded before NewState, because the initial state is
                // built for that team id.
                _selectedTeamId = _settingsStore.Load();
                _minimumDriverMinutes = _driverShareSettingsStore.Load();
                _state = NewState(_selectedTeamId);
                // Runtime flags, the sequence counter and the estimators are reset. _running stays
                // false until Start sets it.
                _latestTeamCars = null;
                _running = false;
                _sequence = 0;
                _automaticMode.Reset();
                _virtualEnergyEstimator.Reset();
                _fuelRatioEstimator.Reset();
                try
                {
                    _nativeDriverTimeTracker = new NativePlanDriverTimeTracker(context.ConfigurationDirectory);
                }
                catch (Exception)
                {
                    _nativeDriverTimeTracker = null;
                }
                // Unlike the other trackers, a failure here falls back to the parameterless
                // constructor instead of null, so Initialize always leaves a comparison tracker in
                // this field.
                try
                {
                    _nativePlanDriverComparison = new NativePlanDriverComparisonTracker(context.ConfigurationDirectory);
                }
                catch (Exception)
                {
                    _nativePlanDriverComparison = new NativePlanDriverComparisonTracker();
                }
            }

            // Logs after the lock is released, using the context that was just assigned.
            _context.Logger.Information("DalroLia Team Pitwall/Planner geïnitialiseerd.");
        }

        /// <summary>
        /// EnsureInitialized runs before the lock is taken. _running is set before the plan and
        /// online feed start, so those helpers see the module as running.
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
        /// Runs only on a computer confirmed as the driver. It does two things: it keeps the latest
        /// track geometry and track key, and it may record one brake zone per brake application for
        /// the current track and vehicle.
        /// </summary>
        public void UpdateTrackMap(ModuleTrackMapSnapshot snapshot)
        {
            lock (_sync)
            {
                if (snapshot == null || !LocalComputerIsConfirmedDriverLocked()) return;
                // An empty result leaves the earlier geometry in place, so a snapshot without
                // usable points does not erase the map.
                string geometry = BuildOnlineTrackMapGeometry(snapshot.TrackPoints);
                if (!string.IsNullOrEmpty(geometry)) _onlineTrackMapGeometry = geometry;
                // The track key is trimmed and kept across snapshots. A later snapshot with a
                // blank key still uses the last known track.
                if (!string.IsNullOrWhiteSpace(snapshot.TrackKey)) _nativePlanTrackKey = snapshot.TrackKey.Trim();
                if (string.IsNullOrWhiteSpace(_nativePlanTrackKey)) return;
                // A change of track (compared case-insensitively) arms capture again, so the first
                // braking on a new track can be recorded even if the pedal was never released on
                // the old one.
                if (!string.Equals(_nativePlanBrakeZoneTrack, _nativePlanTrackKey, StringComparison.OrdinalIgnoreCase)) {
                    _nativePlanBrakeZoneTrack = _nativePlanTrackKey;
                    _nativePlanBrakeZoneArmed = true;
                }
                // Takes the first car flagged as the player that also has a track position.
                // Without one, nothing else happens and the telemetry timestamp is not touched.
                ModuleTrackMapCar player = null;
                if (snapshot.Cars != null) {
                    foreach (ModuleTrackMapCar car in snapshot.Cars) {
                        if (car != null && car.IsPlayer && car.HasTrackPosition) { player = car; break; }
                    }
                }
                if (player == null) return;
                TouchNativePlanTelemetryLocked(snapshot.TimestampUtc);
                // Brake, speed and vehicle identity all come through optional interfaces on the
                // context. If any of them is missing, the method returns without recording.
                IModuleBrakeTelemetryReader brake = _context as IModuleBrakeTelemetryReader;
                ModuleBrakeTelemetrySnapshot driver;
                // Pit-lane and safety-car braking are never recorded, and they leave the armed
                // flag unchanged.
                if (brake == null || !brake.TryReadBrakeTelemetry(out driver) || driver == null || driver.InPitLane || driver.SafetyCarActive) return;
                double input = driver.BrakeInput;
                // Values above 1.5 are treated as a percentage and scaled to 0..1. For example, 72
                // becomes 0.72, while 0.72 stays as it is.
                if (input > 1.5) input /= 100.0;
                if (double.IsNaN(input) || double.IsInfinity(input)) return;
                if (input <= 0.05) { _nativePlanBrakeZoneArmed = true; return; } // releasing the pedal re-arms the next zone
                // Together with the release check above, this forms a hysteresis. Input at or
                // below 0.05 re-arms capture, and only input of 0.18 or more while armed triggers
                // it. Input of 0.10 neither arms nor captures, and the state stays as it was.
                if (!_nativePlanBrakeZoneArmed || input < 0.18) return;
                IModuleTelemetryReader speed = _context as IModuleTelemetryReader;
                double kmh;
                // Braking below 100 km/h, or with an unreadable or non-finite speed, is ignored.
                if (speed == null || !speed.TryReadSpeedKmh(out kmh) || double.IsNaN(kmh) || double.IsInfinity(kmh) || kmh < 100.0) return;
                // The cached native plan vehicle key is used first. Only when it is blank does the
                // identity reader fill it through the out parameter.
                string vehicleKey = _nativePlanVehicleKey;
                IModuleVehicleIdentityReader identity = _context as IModuleVehicleIdentityReader;
                if (string.IsNullOrWhiteSpace(vehicleKey) && identity != null) identity.TryReadVehicleKey(out vehicleKey);
                if (string.IsNullOrWhiteSpace(vehicleKey) || _pitStopMemoryStore == null) return;
                // Finds the track point closest to the player, with wrap-around at the
                // start/finish line. For example, with the player at 0.98 and a point at 0.02, the
                // raw gap is 0.96, but Math.Min(0.96, 0.04) gives 0.04. Sector stays 0 when there
                // are no usable points.
                int sector = 0; double best = double.MaxValue;
                if (snapshot.TrackPoints != null) {
                    foreach (ModuleTrackMapPoint point in snapshot.TrackPoints) {
                        if (point == null) continue;
                        double distance = Math.Abs(point.TrackPositionPercent - player.TrackPositionPercent); distance = Math.Min(distance, 1.0 - distance);
                        if (distance < best) { best = distance; sector = point.Sector; }
                    }
                }
                _nativePlanBrakeZoneArmed = false; // one capture per pedal application
                // Records the zone with the current UTC ticks. A store failure is logged as a
                // warning and not rethrown, and capture stays disarmed until the pedal is
                // released.
                try { _pitStopMemoryStore.RecordBrakeZone(_nativePlanTrackKey, vehicleKey, player.TrackPositionPercent, sector, kmh, DateTime.UtcNow.Ticks); }
                catch (Exception ex) { if (_context != null && _context.Logger != null) _context.Logger.Warning("Remzone kon niet worden opgeslagen: " + ex.Message); }
            }
        }

        /// <summary>
        /// Does the same teardown as Initialize, then clears runtime data while keeping the
        /// context, stores and trackers for a later Start.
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
                _running = false;
                _sequence = 0;
                // The existing state object is reset in place, not replaced, so the selected team
                // id stays the one it was built for.
                if (_state != null) _state.Reset();
                _automaticMode.Reset();
                _virtualEnergyEstimator.Reset();
                _fuelRatioEstimator.Reset();
                // The two trackers are flushed last, after the live pieces have stopped.
                if (_nativeDriverTimeTracker != null) _nativeDriverTimeTracker.Flush();
                if (_nativePlanDriverComparison != null) _nativePlanDriverComparison.Flush();
            }
            // _context is still null if Initialize never ran, so logging is skipped in that case.
            if (_context != null)
            {
                _context.Logger.Information("Team Pitwall-proefmodule gestopt en testdata gewist.");
            }
        }

        /// <summary>
        /// Checks conditions in a fixed priority and returns the first match: stopped, live speed
        /// running, live speed degraded, local test server running, local coordinator enabled, and
        /// finally the general healthy message with the automatic-mode status.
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
                    return ModuleHealth.Healthy(_liveSpeedSession.StatusText);
                }

                // The degraded state is detected only by the substring "vijf fouten" in the live
                // speed status text. Any change to that text in the session changes which branch
                // is taken here.
                if (_liveSpeedSession != null && _liveSpeedSession.StatusText.Contains("vijf fouten"))
                {
                    return new ModuleHealth
                    {
                        State = ModuleHealthState.Degraded,
                        Message = _liveSpeedSession.StatusText
                    };
                }

                // The local test server only counts once the live speed checks have not matched.
                if (_serverHost != null && _serverHost.Running)
                {
                    return ModuleHealth.Healthy("Lokale testserver actief op 127.0.0.1. Alleen deze computer heeft toegang.");
                }

                if (_localCoordinatorForTest != null && _localCoordinatorForTest.Enabled)
                {
                    return ModuleHealth.Healthy(TeamPitwallTeamNames.DisplayName(_selectedTeamId) + " • lokale coördinatorproef: " + _localCoordinatorForTest.Connection.StatusText + ".");
                }

                return ModuleHealth.Healthy(TeamPitwallTeamNames.DisplayName(_selectedTeamId) + " • automatische modus: " + _automaticMode.StatusText + ". " + ServerStatusText());
            }
        }

        /// <summary>
        /// Returns seven actions in a fixed order. Only "test-local-feed" is marked as a test
        /// action, and none of them requires online access.
        /// </summary>
        public IList<ModuleAction> GetActions()
        {
            List<ModuleAction> actions = new List<ModuleAction>();
            actions.Add(new ModuleAction
            {
                ActionId = "test-local-feed",
                Title = "Lokale voorbeeldfeed",
                Description = "Vult de pagina uitsluitend met veilige lokale testdata.",
                ButtonLabel = "Test lokale feed",
                RequiresOnline = false,
                IsTestAction = true
            });
            actions.Add(new ModuleAction
            {
                ActionId = "toggle-live-pitwall",
                Title = "4. Team Pitwall verbinden",
                Description = "Verbind live LMU-data en de planner nadat team, naam en teamcode zijn opgeslagen.",
                ButtonLabel = "Team Pitwall verbinden",
                RequiresOnline = false,
                IsTestAction = false
            });
            actions.Add(new ModuleAction
            {
                ActionId = "clear-local-feed",
                Title = "Testdata wissen",
                Description = "Verwijdert uitsluitend de lokale Team Pitwall-testdata.",
                ButtonLabel = "Testdata wissen",
                RequiresOnline = false,
                IsTestAction = false
            });
            actions.Add(new ModuleAction
            {
                ActionId = "open-planner-browser",
                Title = "Optioneel: browser voor engineer",
                Description = "Alleen voor een engineer op afstand. De planner in SimHub heeft dit niet nodig.",
                ButtonLabel = "Browserplanner openen",
                RequiresOnline = false,
                IsTestAction = false
            });
            // The description and button label come from the native plan's status and running flag
            // at the moment of the call, so the list has to be fetched again to show a later
            // change.
            actions.Add(new ModuleAction
            {
                ActionId = "native-plan",
                Title = "5. Planner in SimHub",
                Description = _nativePlan.Status,
                ButtonLabel = _nativePlan.Running ? "Planner verbonden" : "Opnieuw verbinden",
                RequiresOnline = false,
                IsTestAction = false
            });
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
        /// Offers ten options, with values "Team-Enduro1" to "Team-Enduro10" shown as "Team 1" to
        /// "Team 10". The current value is whatever team id is selected.
        /// </summary>
        public IList<ModuleChoiceSetting> GetChoiceSettings()
        {
            lock (_sync)
            {
                List<ModuleChoiceOption> options = new List<ModuleChoiceOption>();
                for (int teamNumber = 1; teamNumber <= 10; teamNumber++)
                {
                    options.Add(new ModuleChoiceOption { Value = "Team-Enduro" + teamNumber, DisplayName = "Team " + teamNumber });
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
        /// Exposes one numeric setting from 0 to 360 minutes in steps of 1, where 0 means no
        /// minimum is assumed.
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
                        Maximum = 360.0,
                        Step = 1,
                        Value = _minimumDriverMinutes,
                        Suffix = " min"
                    }
                };
            }
        }

        /// <summary>
        /// The id is matched case-insensitively. The value is checked before the lock is taken, so
        /// NaN, infinities and anything outside 0..360 are rejected without touching stored state.
        /// </summary>
        public ModuleActionResult SetSetting(string settingId, double value)
        {
            if (!string.Equals(settingId, "MINIMUM_DRIVER_MINUTES", StringComparison.OrdinalIgnoreCase))
            {
                return ModuleActionResult.Failed("Onbekende Team Pitwall-instelling.");
            }

            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0 || value > 360.0)
            {
                return ModuleActionResult.Failed("Minimumrijtijd moet tussen 0 en 360 minuten staan.");
            }

            lock (_sync)
            {
                try
                {
                    // Rounds to one decimal with .NET's default midpoint-to-even rounding. For
                    // example, 45.26 becomes 45.3 and 45.25 becomes 45.2. The field is assigned
                    // before Save, so if saving throws, the in-memory value has already changed
                    // while a failure is returned.
                    _minimumDriverMinutes = Math.Round(value, 1);
                    _driverShareSettingsStore.Save(_minimumDriverMinutes);
                    // The "0.#" format drops a trailing zero, so a stored 45.0 is shown as "45".
                    string message = _minimumDriverMinutes <= 0.0
                        ? "Geen minimumrijtijd gegokt. De planner gebruikt alleen een betrouwbare LMU-regel zodra die beschikbaar is."
                        : "Minimumrijtijd opgeslagen: " + _minimumDriverMinutes.ToString("0.#", CultureInfo.InvariantCulture) + " minuten.";
                    return ModuleActionResult.Succeeded(message);
                }
                catch (Exception ex)
                {
                    _context.Logger.Error("Minimumrijtijd kon niet worden opgeslagen.", ex);
                    return ModuleActionResult.Failed("Minimumrijtijd kon niet veilig worden opgeslagen.");
                }
            }
        }

        /// <summary>
        /// Switching team replaces the whole team-bound runtime: live speed, local server and
        /// coordinator are stopped, the choice is persisted, then the feed and plan are rebuilt for
        /// the new team.
        /// </summary>
        public ModuleActionResult SetChoiceSetting(string settingId, string value)
        {
            EnsureInitialized();

            if (!string.Equals(settingId, "team", StringComparison.OrdinalIgnoreCase))
            {
                return ModuleActionResult.Failed("Onbekende of ongeldige Team Pitwall-instelling.");
            }

            // The allowed-team check runs before any teardown, so an invalid value leaves
            // everything running.
            if (!TeamPitwallPreviewSettingsStore.IsAllowedTeam(value))
            {
                return ModuleActionResult.Failed("Kies Team 1 tot en met Team 10.");
            }

            lock (_sync)
            {
                try
                {
                    StopLiveSpeedLocked();
                    if (_serverHost != null && _serverHost.Running) _serverHost.Stop();
                    StopLocalCoordinatorLocked();
                    // Save runs before the team id and state are replaced. If it throws, the
                    // earlier stops have already happened, but the team id, state, feed and plan
                    // stay as they were.
                    _settingsStore.Save(value);
                    StopOnlineTeamFeedLocked();
                    ClearNativePlanLocked();
                    // The team id, a fresh state and a zero sequence are set before
                    // StartNativePlanLocked and StartOnlineTeamFeedLocked, so both start for the
                    // new team.
                    _selectedTeamId = value;
                    _state = NewState(_selectedTeamId);
                    _sequence = 0;
                    _automaticMode.Reset();
                    StartNativePlanLocked();
                    StartOnlineTeamFeedLocked();
                    _context.Logger.Information("Team Pitwall-teamkeuze lokaal opgeslagen: " + _selectedTeamId);
                    return ModuleActionResult.Succeeded("Teamkeuze opgeslagen: " + TeamPitwallTeamNames.DisplayName(_selectedTeamId) + ".");
                }
                catch (Exception ex)
                {
                    _context.Logger.Error("Team Pitwall-teamkeuze kon niet worden opgeslagen.", ex);
                    return ModuleActionResult.Failed("De teamkeuze kon niet veilig worden opgeslagen.");
                }
            }
        }


        /// <summary>
        /// Builds a status sentence for the stored planner invitation and always appends a suffix
        /// chosen by the browser-planner environment flag. The checks run in order: no invitation,
        /// unreadable or expired, other team, then a valid one for this team.
        /// </summary>
        private string PlannerAccessDescription()
        {
            string state = PlannerBrowserEnabled
                ? " Open de teamplanner en bevestig daarna je browsercode."
                : " Online openen is nog in voorbereiding.";
            if (_plannerVault == null || !_plannerVault.Exists) {
                return "Plak de persoonlijke planneruitnodiging van de beheerder. De inhoud wordt nooit getoond." + state;
            }
            PlannerInvitation invitation;
            // TryLoad gets the current UTC time, so an invitation past its expiry is reported here
            // as expired or unreadable.
            if (!_plannerVault.TryLoad(DateTime.UtcNow, out invitation)) {
                return "Opgeslagen uitnodiging is verlopen of niet leesbaar. Vraag een nieuwe uitnodiging." + state;
            }
            // The team id comparison is ordinal and case-sensitive, matching the check made when
            // the invitation is saved.
            if (!string.Equals(invitation.TeamId, _selectedTeamId, StringComparison.Ordinal)) {
                return "Opgeslagen uitnodiging hoort bij een ander team en wordt hier niet gebruikt." + state;
            }
            // A role of exactly "PITWALL" is described as view-only, and any other role as planner
            // editing. The expiry is converted to local time and shown as "dd-MM HH:mm".
            return "Opgeslagen voor dit team: " + (invitation.Role == "PITWALL" ? "alleen kijken" : "planner bewerken") + ". Geldig tot " + invitation.ExpiresUtc.ToLocalTime().ToString("dd-MM HH:mm", CultureInfo.InvariantCulture) + ". Servercontrole blijft vereist." + state;
        }

        /// <summary>
        /// Lists two secret fields. The team code reports whether the credential vault holds a
        /// value. The browser code never reports a stored value, and its description carries the
        /// latest approval status.
        /// </summary>
        public IList<ModuleSecretSetting> GetSecretSettings()
        {
            lock (_sync)
            {
                List<ModuleSecretSetting> settings = new List<ModuleSecretSetting>();
                settings.Add(new ModuleSecretSetting
                {
                    SettingId = "team-access",
                    Title = "3. Teamcode opslaan",
                    Description = "Gebruik de afgesproken teamcode. Alle teamleden vullen exact dezelfde code in.",
                    HasValue = _credentialVault != null && _credentialVault.Exists,
                    MaximumLength = 128,
                    SaveButtonLabel = "Veilig opslaan",
                    ClearButtonLabel = "Verwijderen"
                });
                // The description is rebuilt on each call, so the outcome of a background approval
                // shows up the next time the settings are fetched.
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

        /// <summary>
        /// Handles three secret ids, compared ordinally: the engineer browser code, the planner
        /// invitation and the team code. Any other id fails without changing anything.
        /// </summary>
        public ModuleActionResult SetSecretSetting(string settingId, string value)
        {
            EnsureInitialized();
            if (string.Equals(settingId, "planner-browser-code", StringComparison.Ordinal))
            {
                string code;
                try
                {
                    // The code is normalized before any state is touched. An ArgumentException
                    // becomes the user message asking for 12 characters.
                    code = PlannerBrowserApproval.NormalizeCode(value);
                }
                catch (ArgumentException)
                {
                    return ModuleActionResult.Failed("Gebruik de 12 tekens uit je eigen browser.");
                }
                string teamAccessDocument = string.Empty;
                // Under the lock this branch checks the busy flag, requires a member name and a
                // stored team code, and builds the access document. Then it marks approval as busy
                // so a second request fails until the first one finishes.
                lock (_sync)
                {
                    if (_plannerApprovalBusy) return ModuleActionResult.Failed("Er loopt al een browserkoppeling. Wacht even.");
                    if (_memberProfile == null || string.IsNullOrWhiteSpace(_memberProfile.Name) || !_credentialVault.TryLoad(out teamAccessDocument))
                    {
                        return ModuleActionResult.Failed("Sla eerst je eigen coureursnaam en teamcode op.");
                    }
                    // The stored team code is turned into a team token and wrapped in the member's
                    // access document for the selected team, replacing the raw text read from the
                    // vault.
                    teamAccessDocument = _memberProfile.AccessDocument("DalroLia-Live", _selectedTeamId, TeamMemberProfile.TeamToken(teamAccessDocument));
                    _plannerApprovalBusy = true;
                    _plannerApprovalStatus = "Browserkoppeling wordt gecontroleerd…";
                }
                string accessForThread = teamAccessDocument;
                // The approval call runs on a thread-pool work item outside the lock. Its only
                // result is the busy flag and the status text set when it finishes.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // The two-minute expiry is measured from when the work item starts, not from
                    // when the request was made.
                    DateTime expiryUtc = DateTime.UtcNow.AddMinutes(2);
                    bool approved = PlannerBrowserApproval.Approve(accessForThread, expiryUtc, code);
                    lock (_sync)
                    {
                        _plannerApprovalBusy = false;
                        _plannerApprovalStatus = approved
                            ? "Browser goedgekeurd. De planner opent daar automatisch."
                            : "Koppelen niet bevestigd. Controleer je verbinding en vraag eventueel een nieuwe browsercode aan.";
                    }
                });
                // Success here only means the approval was queued. The real outcome appears later
                // in the browser-code setting's description.
                return ModuleActionResult.Succeeded("Koppeling wordt op de achtergrond gecontroleerd. Kijk in je browser voor de bevestiging.");
            }
            // Parses the invitation against the current UTC time and checks that it belongs to the
            // selected team before saving. A bad or expired invitation therefore never overwrites
            // the one already stored.
            if (string.Equals(settingId, "planner-access", StringComparison.Ordinal))
            {
                lock (_sync)
                {
                    try
                    {
                        PlannerInvitation invitation = PlannerInvitation.Parse(value, DateTime.UtcNow);
                        if (!string.Equals(invitation.TeamId, _selectedTeamId, StringComparison.Ordinal))
                        {
                            return ModuleActionResult.Failed("Deze uitnodiging hoort bij een ander team. Kies eerst het juiste team.");
                        }
                        // After a successful save the native plan is cleared so it no longer
                        // carries state built under the previous access.
                        _plannerVault.Save(value, DateTime.UtcNow);
                        ClearNativePlanLocked();
                        return ModuleActionResult.Succeeded(PlannerBrowserEnabled
                            ? "Planneruitnodiging beveiligd opgeslagen. Open de teamplanner en bevestig je browsercode."
                            : "Planneruitnodiging beveiligd opgeslagen. De online plannerkoppeling is nog in voorbereiding.");
                    }
                    catch (FormatException)
                    {
                        return ModuleActionResult.Failed("De planneruitnodiging is ongeldig of verlopen. Bestaande toegang blijft behouden.");
                    }
                    catch (Exception)
                    {
                        return ModuleActionResult.Failed("Planner-toegang kon niet veilig worden opgeslagen.");
                    }
                }
            }
            // Only the team-code branch is left. Any id other than "team-access" is rejected
            // before the lock is taken.
            if (!string.Equals(settingId, "team-access", StringComparison.Ordinal))
            {
                return ModuleActionResult.Failed("Onbekende Team Pitwall-toegang.");
            }

            // The live speed session and coordinator are stopped, the code is saved, and then the
            // plan and online feed are restarted. An ArgumentException from Save is reported as a
            // length problem of 8 to 128 characters, and any other exception is logged and
            // reported as a storage failure.
            try
            {
                lock (_sync)
                {
                    StopLiveSpeedLocked();
                    StopLocalCoordinatorLocked();
                    _credentialVault.Save(value);
                    ClearNativePlanLocked();
                    StopOnlineTeamFeedLocked();
                    // The plan and feed restart only after a successful save. If Save throws, live
                    // speed and the coordinator stay stopped while the feed and plan are left
                    // untouched.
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
            catch (Exception ex)
            {
                _context.Logger.Error("Team Pitwall-toegang kon niet worden opgeslagen.", ex);
                return ModuleActionResult.Failed("De teamtoegang kon niet veilig worden opgeslagen.");
            }
        }

        /// <summary>
        /// Removing the planner invitation keeps the team code, and removing the team code keeps
        /// the invitation. Each branch clears the native plan after deleting its stored value.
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
                    catch (Exception)
                    {
                        return ModuleActionResult.Failed("Planner-toegang kon niet worden verwijderd.");
                    }
                }
            }
            if (!string.Equals(settingId, "team-access", StringComparison.Ordinal))
            {
                return ModuleActionResult.Failed("Onbekende Team Pitwall-toegang.");
            }
            // Unlike setting a team code, clearing it stops the online feed without restarting it
            // or the native plan, since there is no longer a code to use.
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
            catch (Exception ex)
            {
                _context.Logger.Error("Team Pitwall-toegang kon niet worden verwijderd.", ex);
                return ModuleActionResult.Failed("De teamtoegang kon niet veilig worden verwijderd.");
            }
        }
    }
}
