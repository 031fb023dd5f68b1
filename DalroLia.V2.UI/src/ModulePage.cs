/*
 * Builds a WPF page for one module: a header with title, optional version badge and an on/off
 * toggle, a status card with health text, an optional six-zone colour preview and test buttons,
 * and a collapsible settings area built from the setting and action lists the module exposes. The
 * page reaches the module through three delegates and through optional interfaces cast from one
 * actions object. Most user actions call into the module and report the outcome through SetStatus,
 * while RefreshHealth maps the reported health back onto the toggle, the status line and the
 * action buttons. A title containing "Team Pitwall" turns the settings area into a planner sign-in
 * with a fixed card order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.UI
{
    /// <summary>
    /// Page control whose whole visual tree is built in code by the constructor; the public methods
    /// only add optional parts (version badge, live refresh, preview) or change the on/off state
    /// afterwards.
    /// </summary>
    public sealed class ModulePage : UserControl
    {
        /// <summary>
        /// Target of SetStatus; every result message, health update and error is written here and
        /// replaces the previous text.
        /// </summary>
        private readonly TextBlock _status;
        private readonly TextBlock _versionBadge;
        private readonly StackPanel _previewHost;
        private readonly Button _toggle;
        /// <summary>
        /// Base test button; it runs _testActionId or, when none is set, only re-reads health.
        /// </summary>
        private readonly Button _test;
        /// <summary>
        /// Row holding the base test button plus any extra test buttons; its column count grows
        /// with each added button so they share one row.
        /// </summary>
        private readonly UniformGrid _testActions;
        private readonly Func<bool> _start;
        private readonly Func<bool> _stop;
        /// <summary>
        /// Optional health provider; when null, RefreshHealth derives the status from _enabled
        /// alone and EnableLiveStatusRefresh does nothing.
        /// </summary>
        private readonly Func<ModuleHealth> _health;
        /// <summary>
        /// The single module object; the four settings fields below are casts of it and stay null
        /// for each interface it does not implement.
        /// </summary>
        private readonly IDalroLiaActionModule _actions;
        private readonly IDalroLiaSettingsModule _settings;
        private readonly IDalroLiaChoiceSettingsModule _choiceSettings;
        private readonly IDalroLiaSecretSettingsModule _secretSettings;
        private readonly IDalroLiaTextSettingsModule _textSettings;
        private readonly Action _advancedAction;
        private readonly Action _secondaryAdvancedAction;
        private readonly string _advancedTitle;
        private readonly string _advancedDescription;
        private readonly string _advancedButtonLabel;
        private readonly string _secondaryAdvancedButtonLabel;
        /// <summary>
        /// True when the title contains Team Pitwall; switches BuildActions and the settings toggle
        /// labels to the planner sign-in layout.
        /// </summary>
        private readonly bool _teamPlannerSetup;
        /// <summary>
        /// Only configuration action buttons are collected here, so only they follow the on/off
        /// state; test buttons, the toggle and settings inputs stay usable while the module is off.
        /// </summary>
        private readonly List<Button> _actionButtons = new List<Button>();
        private Button _settingsToggle;
        private StackPanel _settingsPanel;
        /// <summary>
        /// Action id run by the base test button; taken from the first test action in BuildActions
        /// and cleared again for the planner layout.
        /// </summary>
        private string _testActionId;
        /// <summary>
        /// Local view of whether the module is on; set by the toggle and SetEnabledState, and
        /// overwritten by RefreshHealth whenever the health provider reports a state.
        /// </summary>
        private bool _enabled;
        private DispatcherTimer _statusTimer;
        /// <summary>
        /// Preview providers set by EnableSixZonePreview; while _previewColors is null
        /// RefreshLivePreview returns at once.
        /// </summary>
        private Func<IList<string>> _previewColors;
        private Func<string> _previewDetail;
        private TextBlock _previewDetailText;
        private readonly List<Border> _previewSwatches = new List<Border>();

        /// <summary>
        /// Each shorter constructor forwards to the full one with null for every missing delegate,
        /// interface and label, so a page built from only a title and description has no health
        /// provider, no settings area, and treats every toggle as successful.
        /// </summary>
        public ModulePage(string title, string description)
            : this(title, description, null, null, null, null)
        {
        }

        public ModulePage(string title, string description,
            Func<bool> start, Func<bool> stop, Func<ModuleHealth> health)
            : this(title, description, start, stop, health, null)
        {
        }

        public ModulePage(string title, string description,
            Func<bool> start, Func<bool> stop, Func<ModuleHealth> health, IDalroLiaActionModule actions)
            : this(title, description, start, stop, health, actions, null, null, null, null)
        {
        }

        public ModulePage(string title, string description,
            Func<bool> start, Func<bool> stop, Func<ModuleHealth> health,
            IDalroLiaActionModule actions, Action advancedAction, string advancedTitle,
            string advancedDescription, string advancedButtonLabel)
            : this(title, description, start, stop, health, actions, advancedAction, advancedTitle,
                advancedDescription, advancedButtonLabel, null, null)
        {
        }

        /// <summary>
        /// Full constructor: stores the callbacks, builds the header, status card and settings area
        /// in that order, then runs one health refresh so the status line and action buttons start
        /// consistent.
        /// </summary>
        public ModulePage(string title, string description,
            Func<bool> start, Func<bool> stop, Func<ModuleHealth> health,
            IDalroLiaActionModule actions, Action advancedAction, string advancedTitle,
            string advancedDescription, string advancedButtonLabel,
            Action secondaryAdvancedAction, string secondaryAdvancedButtonLabel)
        {
            _start = start;
            _stop = stop;
            _health = health;
            _actions = actions;
            // A module may implement any mix of these interfaces; each as-cast leaves its field
            // null when the interface is missing, and BuildActions treats null as an empty list.
            _settings = actions as IDalroLiaSettingsModule;
            _choiceSettings = actions as IDalroLiaChoiceSettingsModule;
            _secretSettings = actions as IDalroLiaSecretSettingsModule;
            _textSettings = actions as IDalroLiaTextSettingsModule;
            _advancedAction = advancedAction;
            _secondaryAdvancedAction = secondaryAdvancedAction;
            _advancedTitle = advancedTitle;
            _advancedDescription = advancedDescription;
            _advancedButtonLabel = advancedButtonLabel;
            _secondaryAdvancedButtonLabel = secondaryAdvancedButtonLabel;
            // Case-insensitive substring test, so any title containing the phrase in any casing
            // selects the planner layout.
            _teamPlannerSetup = title != null && title.IndexOf("Team Pitwall", StringComparison.OrdinalIgnoreCase) >= 0;
            Background = PitwallTheme.Brush(PitwallTheme.Carbon);

            // Four rows: header, an 18 pixel gap, the status card in row 2 and the settings area
            // in row 3.
            var root = new Grid { Margin = new Thickness(28) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Column 0 stretches for the title text, column 1 sizes itself to the toggle button.
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var intro = new StackPanel();
            intro.Children.Add(new TextBlock { Text = "DALROLIA // MODULE", Foreground = PitwallTheme.Brush(PitwallTheme.RacingOrange), FontFamily = new FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold });
            _versionBadge = new TextBlock
            {
                Visibility = Visibility.Collapsed,
                Foreground = PitwallTheme.Brush(PitwallTheme.Muted),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 4, 0, 0)
            };
            intro.Children.Add(_versionBadge);
            intro.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 28, Margin = new Thickness(0, 4, 0, 2) });
            intro.Children.Add(new TextBlock { Text = description, Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontSize = 13 });
            top.Children.Add(intro);
            _toggle = PitwallTheme.ActionButton("Inschakelen");
            _toggle.Width = 132;
            _toggle.Click += (_, __) =>
            {
                // Calls start or stop for the opposite state, and a missing delegate counts as
                // success. Only on success does _enabled flip: switching on while start returns
                // false keeps _enabled false, and RefreshHealth(false) then shows FOUT.
                bool target = !_enabled;
                bool ok = target ? _start == null || _start() : _stop == null || _stop();
                _enabled = ok ? target : _enabled;
                _toggle.Content = _enabled ? "INGESCHAKELD" : "INSCHAKELEN";
                _toggle.Background = PitwallTheme.Brush(_enabled ? PitwallTheme.SignalGreen : PitwallTheme.RacingOrange);
                SetActionButtonsEnabled(_enabled);
                // With ok true, RefreshHealth may still replace _enabled from the reported health,
                // so the final toggle text follows the module rather than the click.
                RefreshHealth(ok);
            };
            Grid.SetColumn(_toggle, 1);
            top.Children.Add(_toggle);
            root.Children.Add(top);

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "SYSTEM STATUS", Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontFamily = new FontFamily("Consolas"), FontSize = 11 });
            _status = new TextBlock { Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontSize = 15, Margin = new Thickness(0, 9, 0, 16) };
            panel.Children.Add(_status);
            _previewHost = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 16) };
            panel.Children.Add(_previewHost);
            _test = PitwallTheme.ActionButton("Test functie");
            _test.Click += (_, __) => { if (string.IsNullOrWhiteSpace(_testActionId)) RefreshHealth(true); else ExecuteModuleAction(_testActionId); };
            // Runtime-toegevoegde Test-knoppen moeten naast elkaar blijven staan.
            // In het gewone content-stacking panel krijgt elke extra knop anders
            // een nieuwe volle rij, waardoor Touren opnieuw testen onder Instellingen
            // kan schuiven.
            _testActions = new UniformGrid { Columns = 1 };
            _testActions.Children.Add(_test);
            panel.Children.Add(_testActions);
            var card = PitwallTheme.Card(panel);
            Grid.SetRow(card, 2);
            root.Children.Add(card);
            // Runs after _test and _testActions exist because it may relabel the base test button
            // and add buttons beside it; a null result leaves row 3 empty.
            var actionsPanel = BuildActions();
            if (actionsPanel != null) { Grid.SetRow(actionsPanel, 3); root.Children.Add(actionsPanel); }
            // Runs after BuildActions so the configuration buttons just created receive the
            // initial enabled state.
            RefreshHealth(true);
            // Horizontal scrolling is disabled so the card wrap panels are constrained to the page
            // width and reflow instead of growing sideways.
            Content = new ScrollViewer
            {
                Content = root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode = PanningMode.VerticalOnly
            };
        }

        /// <summary>
        /// Opens the settings area; does nothing when BuildActions returned null, because the panel
        /// and its toggle were never created.
        /// </summary>
        public void ShowSettingsForPreview()
        {
            SetSettingsVisible(true);
        }

        /// <summary>
        /// Sets the on/off state from outside without calling start or stop; the following
        /// RefreshHealth(true) can still replace it when the health provider reports a state.
        /// </summary>
        public void SetEnabledState(bool enabled)
        {
            _enabled = enabled;
            _toggle.Content = enabled ? "INGESCHAKELD" : "INSCHAKELEN";
            _toggle.Background = PitwallTheme.Brush(enabled ? PitwallTheme.SignalGreen : PitwallTheme.RacingOrange);
            SetActionButtonsEnabled(enabled);
            RefreshHealth(true);
        }

        /// <summary>
        /// Starts a DispatcherTimer that re-reads health and the preview on the UI thread. Ignored
        /// without a health provider or for a zero or negative interval. A second call stops the
        /// earlier timer and replaces it; the Loaded and Unloaded handlers read the field when they
        /// fire, so they act on the current timer. An exception inside a tick becomes a warning
        /// status instead of propagating out of the tick handler.
        /// </summary>
        public void EnableLiveStatusRefresh(TimeSpan interval)
        {
            if (_health == null || interval <= TimeSpan.Zero) return;
            if (_statusTimer != null) _statusTimer.Stop();
            _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = interval };
            _statusTimer.Tick += (_, __) =>
            {
                try
                {
                    RefreshHealth(true);
                    RefreshLivePreview();
                }
                catch
                {
                    SetStatus("WAARSCHUWING", "De live status kon tijdelijk niet worden bijgewerkt.", PitwallTheme.WarningAmber);
                }
            };
            Loaded += (_, __) => _statusTimer.Start();
            Unloaded += (_, __) => _statusTimer.Stop();
            // Loaded has already fired for a page that is on screen, so the timer is started here
            // directly.
            if (IsLoaded) _statusTimer.Start();
        }

        public void SetModuleVersion(string version)
        {
            // Null or blank versions leave the badge hidden; otherwise surrounding spaces are
            // trimmed before display.
            if (string.IsNullOrWhiteSpace(version)) return;
            _versionBadge.Text = "VERSIE " + version.Trim();
            _versionBadge.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds or rebuilds the preview: earlier content and swatches are cleared, a two-column
        /// grid with a 12 pixel spacer column gets one labelled black swatch per zone, and the host
        /// is made visible before the first paint.
        /// </summary>
        public void EnableSixZonePreview(Func<IList<string>> colorProvider, Func<string> detailProvider)
        {
            _previewColors = colorProvider;
            _previewDetail = detailProvider;
            _previewHost.Children.Clear();
            _previewSwatches.Clear();
            _previewHost.Children.Add(new TextBlock { Text = "LIVE SCHERMZONES", Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontFamily = new FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
            var grid = new Grid { MaxWidth = 720 };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int r = 0; r < 3; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            string[] labels = { "LINKS BOVEN", "RECHTS BOVEN", "LINKS MIDDEN", "RECHTS MIDDEN", "LINKS ONDER", "RECHTS ONDER" };
            for (int i = 0; i < labels.Length; i++)
            {
                var swatch = new Border { Height = 32, CornerRadius = new CornerRadius(5), BorderBrush = PitwallTheme.Brush(PitwallTheme.GridLine), BorderThickness = new Thickness(1), Background = Brushes.Black, Margin = new Thickness(0, 0, 0, 7), Child = new TextBlock { Text = labels[i], Foreground = Brushes.White, FontFamily = new FontFamily("Consolas"), FontSize = 10, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 2, ShadowDepth = 1, Opacity = .90 } } };
                // Index i goes to row i / 2 and column (i % 2) * 2, which skips the spacer; e.g. i
                // = 3 (RECHTS MIDDEN) lands in row 1, column 2.
                Grid.SetRow(swatch, i / 2);
                Grid.SetColumn(swatch, (i % 2) * 2);
                grid.Children.Add(swatch);
                // The swatch list keeps the label order, so colour i from the provider paints zone
                // i.
                _previewSwatches.Add(swatch);
            }
            _previewHost.Children.Add(grid);
            _previewDetailText = new TextBlock { Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontFamily = new FontFamily("Consolas"), FontSize = 11, Margin = new Thickness(0, 3, 0, 0) };
            _previewHost.Children.Add(_previewDetailText);
            _previewHost.Visibility = Visibility.Visible;
            RefreshLivePreview();
        }

        /// <summary>
        /// Paints the swatches from the colour provider. Only indices present in both lists are
        /// updated, so four colours leave zones five and six unchanged and colours beyond six are
        /// ignored. A null entry becomes opaque black, and an unparsable string also ends as black
        /// through the catch.
        /// </summary>
        private void RefreshLivePreview()
        {
            if (_previewColors == null || _previewHost.Visibility != Visibility.Visible) return;
            var colors = _previewColors();
            if (colors != null)
            {
                for (int i = 0; i < _previewSwatches.Count && i < colors.Count; i++)
                {
                    try { var color = (Color)ColorConverter.ConvertFromString(colors[i] ?? "#FF000000"); _previewSwatches[i].Background = PitwallTheme.Brush(color); }
                    catch { _previewSwatches[i].Background = Brushes.Black; }
                }
            }
            // A null detail string clears the text rather than leaving the old one.
            if (_previewDetailText != null && _previewDetail != null) _previewDetailText.Text = _previewDetail() ?? string.Empty;
        }

        /// <summary>
        /// Composes a bullet, the state word, three spaces and the detail, in the given colour.
        /// </summary>
        public void SetStatus(string state, string detail, Color color)
        {
            _status.Text = "● " + state + "   " + detail;
            _status.Foreground = PitwallTheme.Brush(color);
        }

        /// <summary>
        /// Reads health once and maps it onto the page. A failed operation shows FOUT with the
        /// module's message when there is one and leaves toggle and buttons untouched. Without
        /// health the text follows _enabled. Otherwise Ready, Warning and Starting force the module
        /// on, Error keeps _enabled as it was, and any other state turns it off; toggle and action
        /// buttons are then repainted to match.
        /// </summary>
        private void RefreshHealth(bool operationSucceeded)
        {
            // Read even on failure so the error text can use the module's own message.
            ModuleHealth health = _health == null ? null : _health();
            if (!operationSucceeded)
            {
                SetStatus("FOUT", health == null ? "De opdracht is mislukt." : health.Message, PitwallTheme.FaultRed);
                return;
            }
            if (health == null)
            {
                SetStatus(_enabled ? "GEREED" : "STANDBY", _enabled ? "Module is actief." : "Module staat veilig uit.", _enabled ? PitwallTheme.SignalGreen : PitwallTheme.Muted);
                SetActionButtonsEnabled(_enabled);
                return;
            }
            Color color = PitwallTheme.Muted;
            string state = "STANDBY";
            // Error is the only branch that leaves _enabled unchanged, so a module that was on
            // keeps the INGESCHAKELD toggle next to a red FOUT status.
            if (health.State == ModuleHealthState.Ready) { color = PitwallTheme.SignalGreen; state = "GEREED"; _enabled = true; }
            else if (health.State == ModuleHealthState.Warning) { color = PitwallTheme.WarningAmber; state = "WAARSCHUWING"; _enabled = true; }
            else if (health.State == ModuleHealthState.Starting) { color = PitwallTheme.WarningAmber; state = "STARTEN"; _enabled = true; }
            else if (health.State == ModuleHealthState.Error) { color = PitwallTheme.FaultRed; state = "FOUT"; }
            else _enabled = false;
            _toggle.Content = _enabled ? "INGESCHAKELD" : "INSCHAKELEN";
            _toggle.Background = PitwallTheme.Brush(_enabled ? PitwallTheme.SignalGreen : PitwallTheme.RacingOrange);
            SetActionButtonsEnabled(_enabled);
            SetStatus(state, health.Message, color);
        }

        /// <summary>
        /// Builds the settings area. Null interfaces and null lists both become empty lists. Test
        /// actions move to the status card, the planner layout filters what remains, and if nothing
        /// is left it returns null; otherwise it returns a toggle button plus a collapsed panel of
        /// cards in the order advanced, choice, text, secret, slider, action, re-sorted for the
        /// planner.
        /// </summary>
        private UIElement BuildActions()
        {
            var textSettings = _textSettings == null ? new List<ModuleTextSetting>() : _textSettings.GetTextSettings() ?? new List<ModuleTextSetting>();
            var actions = _actions == null ? new List<ModuleAction>() : _actions.GetActions() ?? new List<ModuleAction>();
            var moduleSettings = _settings == null ? new List<ModuleSetting>() : _settings.GetSettings() ?? new List<ModuleSetting>();
            var choiceSettings = _choiceSettings == null ? new List<ModuleChoiceSetting>() : _choiceSettings.GetChoiceSettings() ?? new List<ModuleChoiceSetting>();
            var secretSettings = _secretSettings == null ? new List<ModuleSecretSetting>() : _secretSettings.GetSecretSettings() ?? new List<ModuleSecretSetting>();
            // A module whose only entries are test actions passes this check and is caught by the
            // second one after the split.
            if (textSettings.Count == 0 && actions.Count == 0 && moduleSettings.Count == 0 && choiceSettings.Count == 0 && secretSettings.Count == 0 && _advancedAction == null) return null;
            // Functietest hoort in het basispaneel. Een module kan extra testknoppen
            // als "Test functie 1", "Test functie 2", enz. aanbieden zonder dezelfde
            // knoptekst te krijgen als de algemene status-test.
            var configurationActions = new List<ModuleAction>();
            foreach (ModuleAction action in actions)
            {
                // The first test action takes over the base test button; each further one gets its
                // own button in the same row.
                if (action.IsTestAction)
                {
                    // A given label is upper-cased, while the default label stays as written.
                    string buttonText = string.IsNullOrWhiteSpace(action.ButtonLabel) ? "Test functie" : action.ButtonLabel.ToUpperInvariant();
                    if (string.IsNullOrWhiteSpace(_testActionId))
                    {
                        _testActionId = action.ActionId;
                        _test.Content = buttonText;
                    }
                    else
                    {
                        var testButton = PitwallTheme.ActionButton(buttonText);
                        // The action id is kept in Tag and read back in the click handler.
                        testButton.Tag = action.ActionId;
                        testButton.Click += (sender, args) =>
                        {
                            var actionButton = sender as Button;
                            ExecuteModuleAction(actionButton == null ? null : actionButton.Tag as string);
                        };
                        _testActions.Children.Add(testButton);
                        // Columns equals the child count, so three test actions give three equal
                        // columns.
                        _testActions.Columns = _testActions.Children.Count;
                    }
                }
                else configurationActions.Add(action);
            }
            // Spacing between buttons: the first gets only a right margin, the last only a left
            // one, middle ones both; for three buttons that is (0,0,6,0), (6,0,6,0) and (6,0,0,0).
            if (_testActions.Children.Count > 1)
            {
                for (int i = 0; i < _testActions.Children.Count; i++)
                {
                    var button = _testActions.Children[i] as Button;
                    if (button != null) button.Margin = new Thickness(i == 0 ? 0 : 6, 0, i == _testActions.Children.Count - 1 ? 0 : 6, 0);
                }
            }
            // In the planner layout the test row is hidden and the base test button falls back to
            // a health refresh; only the three named planner actions survive, null actions are
            // dropped, and no slider cards are built.
            if (_teamPlannerSetup)
            {
                // Een extra los browserpaneel hoort niet bij Team Pitwall. Deze acties
                // blijven alleen beschikbaar wanneer een module uitdrukkelijk een losse
                // browser als hoofdpad presenteert.
                _testActionId = null;
                _testActions.Visibility = Visibility.Collapsed;
                configurationActions.RemoveAll(action =>
                    action == null || (action.ActionId != "toggle-live-pitwall" && action.ActionId != "native-plan" && action.ActionId != "open-planner-browser"));
                moduleSettings.Clear();
            }
            // Second exit after filtering, e.g. a planner module whose actions were all removed
            // and that has no other settings gets no settings area.
            if (textSettings.Count == 0 && configurationActions.Count == 0 && moduleSettings.Count == 0 && choiceSettings.Count == 0 && secretSettings.Count == 0 && _advancedAction == null) return null;
            var wrapper = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
            _settingsToggle = PitwallTheme.ActionButton(_teamPlannerSetup ? "Planner aanmelden" : "Instellingen");
            _settingsToggle.Width = _teamPlannerSetup ? 190 : 150;
            _settingsToggle.HorizontalAlignment = HorizontalAlignment.Left;
            wrapper.Children.Add(_settingsToggle);
            _settingsPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 14, 0, 0) };
            _settingsPanel.Children.Add(new TextBlock { Text = _teamPlannerSetup ? "PLANNER AANMELDEN" : "INSTELLINGEN", Foreground = PitwallTheme.Brush(PitwallTheme.RacingOrange), FontFamily = new FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(1, 0, 0, 8) });
            if (_teamPlannerSetup) _settingsPanel.Children.Add(BuildPlannerGuide());
            // Cards wrap to the available width; each is 310 wide except the advanced card.
            var cards = new WrapPanel();
            if (_advancedAction != null)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(_advancedTitle) ? "GEAVANCEERD" : _advancedTitle.ToUpperInvariant(), Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontSize = 15, FontWeight = FontWeights.SemiBold });
                panel.Children.Add(new TextBlock { Text = _advancedDescription ?? string.Empty, Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 10) });
                var advancedButtons = new StackPanel { Orientation = Orientation.Horizontal };
                var button = PitwallTheme.ActionButton(string.IsNullOrWhiteSpace(_advancedButtonLabel) ? "Openen" : _advancedButtonLabel);
                button.Click += (_, __) => _advancedAction();
                advancedButtons.Children.Add(button);
                if (_secondaryAdvancedAction != null)
                {
                    var second = PitwallTheme.ActionButton(string.IsNullOrWhiteSpace(_secondaryAdvancedButtonLabel) ? "Openen" : _secondaryAdvancedButtonLabel);
                    second.Margin = new Thickness(8, 0, 0, 0);
                    second.Click += (_, __) => _secondaryAdvancedAction();
                    advancedButtons.Children.Add(second);
                }
                panel.Children.Add(advancedButtons);
                var advancedCard = PitwallTheme.Card(panel);
                // Made wider when it holds two buttons side by side.
                advancedCard.Width = _secondaryAdvancedAction == null ? 310 : 390;
                advancedCard.Margin = new Thickness(0, 0, 12, 12);
                cards.Children.Add(advancedCard);
            }
            foreach (ModuleChoiceSetting choiceSetting in choiceSettings)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = (choiceSetting.Title ?? "Keuze").ToUpperInvariant(), Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontSize = 15, FontWeight = FontWeights.SemiBold });
                panel.Children.Add(new TextBlock { Text = choiceSetting.Description ?? string.Empty, Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontSize = 12, TextWrapping = TextWrapping.Wrap, MinHeight = 38, Margin = new Thickness(0, 7, 0, 7) });
                var choice = new ComboBox { Height = 34, Background = PitwallTheme.Brush(PitwallTheme.PanelRaised), Foreground = PitwallTheme.Brush(PitwallTheme.Text), BorderBrush = PitwallTheme.Brush(PitwallTheme.GridLine) };
                int selectedIndex = -1;
                // Null options give an empty box. If several options equal the current value the
                // last match is selected; with no match nothing is selected.
                IList<ModuleChoiceOption> options = choiceSetting.Options ?? new List<ModuleChoiceOption>();
                for (int i = 0; i < options.Count; i++)
                {
                    ModuleChoiceOption option = options[i];
                    // Tag holds the raw value that is sent back; the shown text falls back to that
                    // value when the display name is blank.
                    var item = new ComboBoxItem { Content = string.IsNullOrWhiteSpace(option.DisplayName) ? option.Value : option.DisplayName, Tag = option.Value, Foreground = PitwallTheme.Brush(PitwallTheme.Text), Background = PitwallTheme.Brush(PitwallTheme.PanelRaised) };
                    choice.Items.Add(item);
                    if (string.Equals(option.Value, choiceSetting.Value, StringComparison.Ordinal))
                    {
                        selectedIndex = i;
                    }
                }
                if (selectedIndex >= 0) choice.SelectedIndex = selectedIndex;
                // The flag only becomes true once the handler is wired, so the initial selection
                // above never reaches SetChoiceSetting; only later user changes are saved.
                bool ready = false;
                choice.SelectionChanged += (_, __) =>
                {
                    if (!ready || _choiceSettings == null) return;
                    var item = choice.SelectedItem as ComboBoxItem;
                    string value = item == null ? null : item.Tag as string;
                    ModuleActionResult result = _choiceSettings.SetChoiceSetting(choiceSetting.SettingId, value);
                    SetStatus(result != null && result.Success ? "OPGESLAGEN" : "FOUT", result == null ? "De keuze kon niet worden opgeslagen." : result.Message, result != null && result.Success ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed);
                };
                ready = true;
                panel.Children.Add(choice);
                var card = PitwallTheme.Card(panel);
                // Every card tag has the form kind:settingId, which PlannerCardOrder sorts on.
                card.Tag = "choice:" + choiceSetting.SettingId;
                card.Width = 310;
                card.Margin = new Thickness(0, 0, 12, 12);
                cards.Children.Add(card);
            }
            foreach (ModuleTextSetting setting in textSettings)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = setting.Title, Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontSize = 15, FontWeight = FontWeights.SemiBold });
                panel.Children.Add(new TextBlock { Text = setting.Description, Foreground = PitwallTheme.Brush(PitwallTheme.Muted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 7) });
                // MaxLength falls back to 80 characters when the module gives zero or less.
                var input = new TextBox { Text = setting.Value ?? string.Empty, MaxLength = setting.MaximumLength > 0 ? setting.MaximumLength : 80, Height = 34, Background = PitwallTheme.Brush(PitwallTheme.PanelRaised), Foreground = PitwallTheme.Brush(PitwallTheme.Text) };
                panel.Children.Add(input);
                var save = PitwallTheme.ActionButton("Naam opslaan");
                save.Margin = new Thickness(0, 9, 0, 0);
                save.Click += (_, __) =>
                {
                    // _textSettings needs no null check here: this loop only has items when the
                    // interface exists.
                    ModuleActionResult result = _textSettings.SetTextSetting(setting.SettingId, input.Text);
                    bool ok = result != null && result.Success;
                    SetStatus(ok ? "OPGESLAGEN" : "FOUT", result == null ? "Opslaan mislukt" : result.Message, ok ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed);
                };
                panel.Children.Add(save);
                // Built as a plain Border with its own padding, background and corners rather than
                // through the theme card helper.
                var border = new Border { Child = panel, Width = 310, Padding = new Thickness(22), Margin = new Thickness(0, 0, 12, 12), Background = PitwallTheme.Brush(PitwallTheme.PanelRaised), CornerRadius = new CornerRadius(8) };
                border.Tag = "text:" + setting.SettingId;
                cards.Children.Add(border);
            }
            foreach (ModuleSecretSetting setting in secretSettings)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = (setting.Title ?? "Toegang").ToUpperInvariant(), Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontSize = 15, FontWeight = FontWeights.SemiBold });
                panel.Children.Add(new TextBlock { Text = setting.Description ?? string.Empty, Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontSize = 12, TextWrapping = TextWrapping.Wrap, Height = 38, Margin = new Thickness(0, 7, 0, 7) });
                var secretStatus = new TextBlock
                {
                    Text = setting.HasValue ? "● VEILIG OPGESLAGEN" : "○ NOG NIET INGESTELD",
                    Foreground = PitwallTheme.Brush(setting.HasValue ? PitwallTheme.SignalGreen : PitwallTheme.Muted),
                    FontFamily = new FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8)
                };
                panel.Children.Add(secretStatus);
                // Input is masked; length falls back to 128 when the module gives zero or less.
                var input = new PasswordBox { Height = 34, MaxLength = setting.MaximumLength <= 0 ? 128 : setting.MaximumLength, Background = PitwallTheme.Brush(PitwallTheme.PanelRaised), Foreground = PitwallTheme.Brush(PitwallTheme.Text), BorderBrush = PitwallTheme.Brush(PitwallTheme.GridLine), Padding = new Thickness(8, 5, 8, 5) };
                panel.Children.Add(input);
                var secretActions = new Grid { Margin = new Thickness(0, 9, 0, 0) };
                secretActions.ColumnDefinitions.Add(new ColumnDefinition());
                secretActions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                secretActions.ColumnDefinitions.Add(new ColumnDefinition());
                var save = PitwallTheme.ActionButton(string.IsNullOrWhiteSpace(setting.SaveButtonLabel) ? "Opslaan" : setting.SaveButtonLabel);
                var clear = PitwallTheme.ActionButton(string.IsNullOrWhiteSpace(setting.ClearButtonLabel) ? "Verwijderen" : setting.ClearButtonLabel);
                clear.Background = PitwallTheme.Brush(PitwallTheme.PanelRaised);
                // With nothing stored, the clear button is dimmed and ignores clicks.
                clear.IsHitTestVisible = setting.HasValue;
                clear.Opacity = setting.HasValue ? 1 : .35;
                Grid.SetColumn(clear, 2);
                secretActions.Children.Add(save); secretActions.Children.Add(clear);
                panel.Children.Add(secretActions);
                save.Click += (_, __) =>
                {
                    // The password box is emptied after every attempt, successful or not.
                    ModuleActionResult result = _secretSettings == null ? null : _secretSettings.SetSecretSetting(setting.SettingId, input.Password);
                    input.Clear();
                    bool ok = result != null && result.Success;
                    if (ok)
                    {
                        // After success the list is read again to learn whether the module kept
                        // the value; if not, the card says processed but not saved, still in
                        // green, and the clear button stays blocked.
                        bool currentlySaved = false;
                        foreach (var item in _secretSettings.GetSecretSettings()) if (item.SettingId == setting.SettingId) currentlySaved = item.HasValue;
                        secretStatus.Text = currentlySaved ? "● VEILIG OPGESLAGEN" : "● VERWERKT — NIET OPGESLAGEN";
                        secretStatus.Foreground = PitwallTheme.Brush(PitwallTheme.SignalGreen);
                        clear.IsHitTestVisible = currentlySaved;
                        clear.Opacity = currentlySaved ? 1 : .35;
                    }
                    SetStatus(ok ? "OPGESLAGEN" : "FOUT", result == null ? "De toegang kon niet worden opgeslagen." : result.Message, ok ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed);
                };
                clear.Click += (_, __) =>
                {
                    ModuleActionResult result = _secretSettings == null ? null : _secretSettings.ClearSecretSetting(setting.SettingId);
                    input.Clear();
                    bool ok = result != null && result.Success;
                    if (ok)
                    {
                        secretStatus.Text = "○ NOG NIET INGESTELD";
                        secretStatus.Foreground = PitwallTheme.Brush(PitwallTheme.Muted);
                        // Only a successful clear resets the card; on failure the old status and
                        // clear button remain.
                        clear.IsHitTestVisible = false;
                        clear.Opacity = .35;
                    }
                    SetStatus(ok ? "VERWIJDERD" : "FOUT", result == null ? "De toegang kon niet worden verwijderd." : result.Message, ok ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed);
                };
                var border = PitwallTheme.Card(panel);
                border.Tag = "secret:" + setting.SettingId;
                border.Width = 310;
                border.Margin = new Thickness(0, 0, 12, 12);
                cards.Children.Add(border);
            }
            foreach (ModuleSetting setting in moduleSettings)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = (setting.Title ?? "Instelling").ToUpperInvariant(), Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontSize = 15, FontWeight = FontWeights.SemiBold });
                panel.Children.Add(new TextBlock { Text = setting.Description ?? string.Empty, Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontSize = 12, TextWrapping = TextWrapping.Wrap, Height = 38, Margin = new Thickness(0, 7, 0, 7) });
                var value = new TextBlock { Text = FormatSettingValue(setting.Value, setting.Suffix), Foreground = PitwallTheme.Brush(PitwallTheme.SignalGreen), FontFamily = new FontFamily("Consolas"), FontSize = 13, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
                panel.Children.Add(value);
                // A step of zero or below is treated as 1 for ticks, small change and snapping.
                // LargeChange is at least one step or a tenth of the range, e.g. 0 to 100 with
                // step 1 gives 10. The start value is clamped, so 150 on a 0 to 100 slider starts
                // at 100.
                var slider = new Slider
                {
                    Minimum = setting.Minimum,
                    Maximum = setting.Maximum,
                    TickFrequency = setting.Step <= 0 ? 1 : setting.Step,
                    SmallChange = setting.Step <= 0 ? 1 : setting.Step,
                    LargeChange = Math.Max(setting.Step <= 0 ? 1 : setting.Step, (setting.Maximum - setting.Minimum) / 10),
                    IsSnapToTickEnabled = true,
                    Value = Math.Max(setting.Minimum, Math.Min(setting.Maximum, setting.Value)),
                    Margin = new Thickness(0, 4, 0, 2)
                };
                // Same guard as the choice box: Value was set before the handler existed, and the
                // flag keeps setup from saving.
                bool ready = false;
                slider.ValueChanged += (sender, args) =>
                {
                    // The label follows every move, even when the save below is skipped or fails.
                    value.Text = FormatSettingValue(args.NewValue, setting.Suffix);
                    if (!ready || _settings == null) return;
                    // Each snapped change is saved at once; success is silent and only failure
                    // writes to the status line.
                    ModuleActionResult result = _settings.SetSetting(setting.SettingId, args.NewValue);
                    if (result == null || !result.Success)
                    {
                        SetStatus("FOUT", result == null ? "De instelling kon niet worden opgeslagen." : result.Message, PitwallTheme.FaultRed);
                    }
                };
                ready = true;
                panel.Children.Add(slider);
                var border = PitwallTheme.Card(panel);
                border.Tag = "setting:" + setting.SettingId;
                border.Width = 310;
                border.Margin = new Thickness(0, 0, 12, 12);
                cards.Children.Add(border);
            }
            foreach (ModuleAction moduleAction in configurationActions)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = (moduleAction.Title ?? "Actie").ToUpperInvariant(), Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontSize = 15, FontWeight = FontWeights.SemiBold });
                panel.Children.Add(new TextBlock { Text = moduleAction.Description ?? string.Empty, Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontSize = 12, TextWrapping = TextWrapping.Wrap, Height = 44, Margin = new Thickness(0, 7, 0, 11) });
                // Without a label the button reads Open online for actions that need a connection,
                // otherwise Open.
                string label = string.IsNullOrWhiteSpace(moduleAction.ButtonLabel) ? (moduleAction.RequiresOnline ? "Open online" : "Open") : moduleAction.ButtonLabel;
                var button = PitwallTheme.ActionButton(label);
                button.Tag = moduleAction.ActionId;
                // Buttons start dimmed and unclickable; the constructor's RefreshHealth and later
                // state changes enable them through _actionButtons.
                button.IsHitTestVisible = false;
                button.Opacity = .35;
                button.Click += (sender, args) =>
                {
                    var actionButton = sender as Button;
                    ExecuteModuleAction(actionButton == null ? null : actionButton.Tag as string);
                };
                _actionButtons.Add(button);
                panel.Children.Add(button);
                var card = PitwallTheme.Card(panel);
                card.Tag = "action:" + moduleAction.ActionId;
                card.Width = 310;
                card.Margin = new Thickness(0, 0, 12, 12);
                cards.Children.Add(card);
            }
            if (_teamPlannerSetup) ReorderPlannerCards(cards);
            _settingsPanel.Children.Add(cards);
            wrapper.Children.Add(_settingsPanel);
            // Each click flips the panel between shown and collapsed.
            _settingsToggle.Click += (_, __) => SetSettingsVisible(_settingsPanel.Visibility != Visibility.Visible);
            return wrapper;
        }

        /// <summary>
        /// Shows or hides the settings panel and swaps the toggle label; does nothing when no
        /// settings area was built.
        /// </summary>
        private void SetSettingsVisible(bool visible)
        {
            if (_settingsPanel == null || _settingsToggle == null) return;
            _settingsPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            _settingsToggle.Content = visible ? (_teamPlannerSetup ? "Aanmelden sluiten" : "Instellingen sluiten") : (_teamPlannerSetup ? "Planner aanmelden" : "Instellingen");
        }

        /// <summary>
        /// Builds the fixed five-step sign-in guide shown above the planner cards; steps are
        /// numbered from 1 in array order.
        /// </summary>
        private static Border BuildPlannerGuide()
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "SIMHUB-PLANNER IN 5 KORTE STAPPEN", Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontSize = 15, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock
            {
                Text = "Je Team Pitwall en planner in SimHub delen automatisch hetzelfde plan. Een losse browser is niet nodig.",
                Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8)
            });
            var steps = new WrapPanel();
            string[] stepText = { "Team kiezen", "Naam opslaan", "Teamcode opslaan", "Pitwall starten", "Planner verbonden" };
            for (int i = 0; i < stepText.Length; i++)
            {
                var step = new StackPanel();
                step.Children.Add(new TextBlock { Text = "STAP " + (i + 1), Foreground = PitwallTheme.Brush(PitwallTheme.RacingOrange), FontFamily = new FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold });
                step.Children.Add(new TextBlock { Text = stepText[i], Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
                var border = new Border { Child = step, Width = 165, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 7, 7), Background = PitwallTheme.Brush(PitwallTheme.PanelRaised), BorderBrush = PitwallTheme.Brush(PitwallTheme.GridLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
                steps.Children.Add(border);
            }
            panel.Children.Add(steps);
            return new Border { Child = panel, Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12), Background = PitwallTheme.Brush(PitwallTheme.Panel), BorderBrush = PitwallTheme.Brush(PitwallTheme.GridLine), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
        }

        /// <summary>
        /// UIElementCollection has no sort, so the cards are copied to a list, sorted by
        /// PlannerCardOrder, and re-added after clearing the panel.
        /// </summary>
        private static void ReorderPlannerCards(WrapPanel cards)
        {
            // Simpelste, volkomen herhaalbare UI-volgorde: keuze, naam, toegang.
            // Extra privé testcodes blijven bruikbaar maar staan na de normale setup.
            var ordered = new List<UIElement>();
            foreach (object child in cards.Children) ordered.Add((UIElement)child);
            ordered.Sort((left, right) => PlannerCardOrder(left).CompareTo(PlannerCardOrder(right)));
            cards.Children.Clear();
            foreach (UIElement child in ordered) cards.Children.Add(child);
        }

        /// <summary>
        /// Maps a card's Tag to its position: team choice 1, member name 2, team access 3, the two
        /// main actions 4 and 5, browser action and browser code 90 and 91. Any other tag, a
        /// missing tag or a non-FrameworkElement gets 100 and goes last.
        /// </summary>
        private static int PlannerCardOrder(UIElement element)
        {
            FrameworkElement framework = element as FrameworkElement;
            string tag = framework == null ? string.Empty : (framework.Tag as string) ?? string.Empty;
            switch (tag)
            {
                case "choice:team": return 1;
                case "text:member-name": return 2;
                case "secret:team-access": return 3;
                case "action:toggle-live-pitwall": return 4;
                case "action:native-plan": return 5;
                case "action:open-planner-browser": return 90;
                case "secret:planner-browser-code": return 91;
                default: return 100;
            }
        }

        /// <summary>
        /// Rounds to a whole number and appends the suffix; Math.Round rounds halves to even, so
        /// 2.5 shows as 2, 3.5 as 4, and 42.6 with suffix % as 43%.
        /// </summary>
        private static string FormatSettingValue(double value, string suffix)
        {
            return Math.Round(value).ToString("0") + (suffix ?? string.Empty);
        }

        /// <summary>
        /// Uses hit testing and opacity instead of IsEnabled, and touches only the configuration
        /// action buttons.
        /// </summary>
        private void SetActionButtonsEnabled(bool enabled)
        {
            foreach (Button button in _actionButtons)
            {
                button.IsHitTestVisible = enabled;
                button.Opacity = enabled ? 1 : .35;
            }
        }

        /// <summary>
        /// Runs one module action and reports it. Without an actions object it reports an error; a
        /// null id is passed unchanged to ExecuteAction, and a null result counts as failure with a
        /// fixed message.
        /// </summary>
        private void ExecuteModuleAction(string actionId)
        {
            if (_actions == null)
            {
                SetStatus("FOUT", "Deze module heeft geen testactie.", PitwallTheme.FaultRed);
                return;
            }
            ModuleActionResult result = _actions.ExecuteAction(actionId);
            SetStatus(result != null && result.Success ? "VOLTOOID" : "FOUT", result == null ? "De actie gaf geen resultaat." : result.Message, result != null && result.Success ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed);
        }
    }
}
