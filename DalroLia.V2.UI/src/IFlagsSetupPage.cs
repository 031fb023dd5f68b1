/*
 * Sets up iFlags through a WPF page: four status cards, a layout selector, and buttons to enable
 * the module, run the next lamp test, go back or open the studio. The constructor builds the
 * visual tree once and then calls Refresh. Refresh reads the setup status, writes its detail into
 * the shared message line, and rebuilds the cards. The buttons and the selector write their own
 * result into that same message line. They then rebuild only the cards, so their text is not
 * replaced by the status detail. Each rebuild throws away the old cards and queries status and
 * health again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.UI
{
    public sealed class IFlagsSetupPage : UserControl
    {
        private readonly IDalroLiaIFlagsSetupModule _setup;
        private readonly IDalroLiaActionModule _actions;
        /// <summary>
        /// Comes from casting the action module. When that module does not implement the choice
        /// interface this is null, and the selector stays empty and inert.
        /// </summary>
        private readonly IDalroLiaChoiceSettingsModule _choices;
        /// <summary>
        /// This delegate is optional. When it is missing or returns null, step 3 shows the module
        /// as switched off.
        /// </summary>
        private readonly Func<ModuleHealth> _health;
        private readonly Func<bool> _start;
        private readonly Action _back;
        private readonly Action _studio;
        /// <summary>
        /// Holds the step-card row. RefreshSteps clears it and refills it on every call.
        /// </summary>
        private readonly StackPanel _steps = new StackPanel();
        /// <summary>
        /// Single feedback line shared by Refresh and all user actions. The last writer wins.
        /// </summary>
        private readonly TextBlock _message = new TextBlock();

        public IFlagsSetupPage(IDalroLiaIFlagsSetupModule setup, IDalroLiaActionModule actions, Func<ModuleHealth> health, Func<bool> start, Action back, Action studio)
        {
            // Only setup is mandatory, because Refresh and RefreshStepsOnly call it without a
            // check. Every other dependency is null-checked where it is used.
            if (setup == null) throw new ArgumentNullException("setup");
            _setup = setup;
            _actions = actions;
            _choices = actions as IDalroLiaChoiceSettingsModule;
            _health = health;
            _start = start;
            _back = back;
            _studio = studio;
            Background = PitwallTheme.Brush(PitwallTheme.Carbon);
            // BuildPage must come before Refresh. BuildPage sets the message colour to muted, so
            // the status colour chosen by Refresh would be overwritten if the order were reversed.
            Content = BuildPage();
            Refresh();
        }

        private UIElement BuildPage()
        {
            var root = new StackPanel { Margin = new Thickness(28) };
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition());
            // The Auto column keeps the back button at its natural width on the right. The star
            // column gives the title text the rest.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel();
            text.Children.Add(Label("DALROLIA // IFLAGS SETUP"));
            text.Children.Add(new TextBlock { Text = "iFLAGS GEREEDMAKEN", Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 28, Margin = new Thickness(0,4,0,2) });
            text.Children.Add(new TextBlock { Text = "Vier korte controles. DalroLia koppelt aan Matrix 1 en 2; COM-poorten blijven van SimHub.", Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontSize = 13 });
            header.Children.Add(text);
            var back = PitwallTheme.ActionButton("Terug"); back.Width = 110; back.Click += delegate { if (_back != null) _back(); }; Grid.SetColumn(back, 1); header.Children.Add(back);
            root.Children.Add(header);
            _steps.Margin = new Thickness(0,22,0,0); root.Children.Add(_steps);
            root.Children.Add(BuildLayoutSelector());
            _message.Foreground = PitwallTheme.Brush(PitwallTheme.Muted); _message.FontSize = 13; _message.TextWrapping = TextWrapping.Wrap; _message.Margin = new Thickness(2,14,0,12);
            root.Children.Add(_message);
            var actions = new WrapPanel();
            // A missing start delegate counts as failure. RefreshStepsOnly is used instead of
            // Refresh so this outcome message stays visible.
            var startButton = PitwallTheme.ActionButton("iFlags inschakelen"); startButton.Width = 170; startButton.Margin = new Thickness(0,0,10,0); startButton.Click += delegate { var ok = _start != null && _start(); _message.Text = ok ? "iFlags is ingeschakeld en wordt voortaan onthouden." : "iFlags kon niet worden ingeschakeld."; _message.Foreground = PitwallTheme.Brush(ok ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed); RefreshStepsOnly(); }; actions.Children.Add(startButton);
            var refresh = PitwallTheme.ActionButton("Opnieuw controleren"); refresh.Width = 180; refresh.Margin = new Thickness(0,0,10,0); refresh.Click += delegate { Refresh(); }; actions.Children.Add(refresh);
            // A null action module or a null result from "test-next" both show the "not available"
            // message in red.
            var next = PitwallTheme.ActionButton("Volgende lampentest"); next.Width = 180; next.Margin = new Thickness(0,0,10,0); next.Click += delegate { var result = _actions == null ? null : _actions.ExecuteAction("test-next"); _message.Text = result == null ? "Lampentest is niet beschikbaar." : result.Message; _message.Foreground = PitwallTheme.Brush(result != null && result.Success ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed); RefreshStepsOnly(); }; actions.Children.Add(next);
            var studio = PitwallTheme.ActionButton("iFlags Studio"); studio.Width = 150; studio.Click += delegate { if (_studio != null) _studio(); }; actions.Children.Add(studio);
            root.Children.Add(actions);
            return root;
        }

        private UIElement BuildLayoutSelector()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2,2,0,0) };
            panel.Children.Add(new TextBlock { Text = "OPSTELLING KIEZEN", Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontFamily = new FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,14,0) });
            var selector = new ComboBox { Width = 250, Height = 34, Background = PitwallTheme.Brush(PitwallTheme.PanelRaised), Foreground = PitwallTheme.Brush(PitwallTheme.Carbon) };
            // Only the first choice setting the module reports is offered here.
            var choice = _choices == null ? null : FirstChoice(_choices.GetChoiceSettings());
            if (choice != null && choice.Options != null)
            {
                // Stays -1 when the current value matches no option, leaving the box empty. The
                // comparison is ordinal and therefore case-sensitive.
                var selected = -1;
                for (var index = 0; index < choice.Options.Count; index++)
                {
                    var option = choice.Options[index];
                    selector.Items.Add(new ComboBoxItem { Content = option.DisplayName, Tag = option.Value, Foreground = PitwallTheme.Brush(PitwallTheme.Carbon) });
                    if (string.Equals(option.Value, choice.Value, StringComparison.Ordinal)) selected = index;
                }
                // The initial selection is set before the SelectionChanged handler is attached, so
                // showing the stored value does not trigger a save.
                selector.SelectedIndex = selected;
            }
            var ready = true;
            selector.SelectionChanged += delegate
            {
                if (!ready || _choices == null || choice == null) return;
                var selected = selector.SelectedItem as ComboBoxItem;
                // The option value travels in the item's Tag. A cleared selection sends nothing
                // and shows the save-failed message.
                var result = selected == null ? null : _choices.SetChoiceSetting(choice.SettingId, selected.Tag as string);
                _message.Text = result == null ? "De opstelling kon niet worden opgeslagen." : result.Message;
                _message.Foreground = PitwallTheme.Brush(result != null && result.Success ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed);
                RefreshStepsOnly();
            };
            panel.Children.Add(selector);
            return panel;
        }

        private static ModuleChoiceSetting FirstChoice(IList<ModuleChoiceSetting> choices)
        {
            // Returns null for a null or empty list, which leaves the selector without items.
            return choices == null || choices.Count == 0 ? null : choices[0];
        }

        private void Refresh()
        {
            var status = _setup.GetIFlagsSetupStatus();
            _message.Text = status.Detail ?? string.Empty;
            // Green only when the profile is both installed and active for LMU. Module state and
            // layout do not affect this colour; anything less is amber.
            _message.Foreground = PitwallTheme.Brush(status.ProfileInstalled && status.ProfileActiveForLmu ? PitwallTheme.SignalGreen : PitwallTheme.WarningAmber);
            RefreshSteps(status);
        }

        /// <summary>
        /// Used after user actions. It refreshes the cards but leaves the message text and colour
        /// alone.
        /// </summary>
        private void RefreshStepsOnly() { RefreshSteps(_setup.GetIFlagsSetupStatus()); }
        private void RefreshSteps(IFlagsSetupStatus status)
        {
            _steps.Children.Clear();
            var row = new WrapPanel();
            row.Children.Add(StepCard("01  PROFIEL", status.ProfileInstalled ? "GEÏNSTALLEERD" : "ONTBREEKT", status.ProfileInstalled));
            row.Children.Add(StepCard("02  LMU", status.ProfileActiveForLmu ? "ACTIEF" : "NIET ACTIEF", status.ProfileActiveForLmu));
            var health = _health == null ? null : _health();
            // Any health state other than Disabled or Safe counts as on. A missing delegate or a
            // null health result counts as off.
            var moduleOn = health != null && health.State != ModuleHealthState.Disabled && health.State != ModuleHealthState.Safe;
            row.Children.Add(StepCard("03  MODULE", moduleOn ? "INGESCHAKELD" : "UITGESCHAKELD", moduleOn));
            // Always marked as success, since the layout is a preference rather than a check that
            // can fail.
            row.Children.Add(StepCard("04  OPSTELLING", LayoutName(status.LayoutMode), true));
            _steps.Children.Add(row);
        }
        private static Border StepCard(string title, string value, bool success)
        {
            var stack = new StackPanel();
            stack.Children.Add(Label(title));
            stack.Children.Add(new TextBlock { Text = (success ? "● " : "○ ") + value, Foreground = PitwallTheme.Brush(success ? PitwallTheme.SignalGreen : PitwallTheme.WarningAmber), FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 17, Margin = new Thickness(0,10,0,0) });
            // The fixed width plus the right and bottom margins let the WrapPanel drop cards onto
            // new rows in narrow windows.
            var card = PitwallTheme.Card(stack); card.Width = 235; card.Margin = new Thickness(0,0,12,12); return card;
        }
        private static TextBlock Label(string text) { return new TextBlock { Text = text, Foreground = PitwallTheme.Brush(PitwallTheme.RacingOrange), FontFamily = new FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold }; }
        /// <summary>
        /// Exact ordinal match only. Any other value, including null or "Single-Left", falls
        /// through to the two-sided label.
        /// </summary>
        private static string LayoutName(string value)
        {
            if (string.Equals(value, "single-left", StringComparison.Ordinal)) return "1 × LINKS";
            if (string.Equals(value, "single-right", StringComparison.Ordinal)) return "1 × RECHTS";
            return "2 × LINKS/RECHTS";
        }
    }
}
