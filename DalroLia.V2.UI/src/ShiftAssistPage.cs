/*
 * Builds a WPF page where each car's shift-light target RPM and early-signal offset are edited and
 * saved through the text-settings module. A header toggle starts or stops the module through the
 * supplied delegates. The constructor reads health for the status line, builds one card per
 * setting from GetTextSettings, then calls refresh so the toggle shows the current state. Each
 * setting value is a pipe-separated pair of target and advance: a target of "0" shows as an empty
 * box, and an empty box is saved back as "0". Save, reset and toggle outcomes all pass through
 * ShowResult to the shared status label.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalroLia.V2.Contracts;
using ContractModuleHealth = DalroLia.V2.Contracts.ModuleHealth;

namespace DalroLia.V2.UI
{
    public sealed class ShiftAssistPage : UserControl
    {
        private readonly IDalroLiaTextSettingsModule _settings;
        private readonly IDalroLiaActionModule _actions;
        /// <summary>
        /// This is the page-wide message line. Card handlers and the toggle write to it through
        /// ShowResult.
        /// </summary>
        private readonly TextBlock _status;

        public ShiftAssistPage(
            IDalroLiaTextSettingsModule settings,
            IDalroLiaActionModule actions,
            Func<bool> start,
            Func<bool> stop,
            Func<ContractModuleHealth> health)
        {
            _settings = settings;
            _actions = actions;
            Background = PitwallTheme.Brush(PitwallTheme.Carbon);

            var root = new StackPanel { Margin = new Thickness(28) };
            root.Children.Add(Label("DALROLIA // LOKALE TEST", 11, PitwallTheme.RacingOrange));
            var heading = new Grid();
            heading.ColumnDefinitions.Add(new ColumnDefinition());
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heading.Children.Add(Label("GT3 SHIFT ASSIST", 28, PitwallTheme.Text));
            var toggle = PitwallTheme.ActionButton("Shiftlight aan");
            // Running and Degraded both count as enabled. A null health or any other state shows
            // the toggle as off in the muted colour. Because && binds tighter than ||, the
            // expression reads as running-or-degraded, with each side guarded by its own null
            // check.
            Action refresh = () =>
            {
                var current = health();
                var enabled = current != null && current.State == ModuleHealthState.Running || current != null && current.State == ModuleHealthState.Degraded;
                toggle.Content = enabled ? "SHIFTLIGHT AAN" : "SHIFTLIGHT UIT";
                toggle.Background = PitwallTheme.Brush(enabled ? PitwallTheme.SignalGreen : PitwallTheme.Muted);
            };
            toggle.Click += (sender, e) =>
            {
                var current = health();
                // The same Running-or-Degraded test picks the direction: an active module is
                // stopped, and anything else, including null health, is started. refresh runs
                // before ShowResult so the button matches the new state even when switching
                // failed.
                var success = current != null && (current.State == ModuleHealthState.Running || current.State == ModuleHealthState.Degraded) ? stop() : start();
                refresh();
                // On success, the shown message comes from a fresh health() call made after
                // switching, not from the reading taken before it.
                ShowResult(success ? ModuleActionResult.Succeeded(health().Message) : ModuleActionResult.Failed("Module kon niet worden geschakeld."));
            };
            Grid.SetColumn(toggle, 1);
            heading.Children.Add(toggle);
            root.Children.Add(heading);

            var subtitle = Label("Pas het doeltoerental per auto aan. De overlay herkent de auto en leest opgeslagen wijzigingen direct uit de HUB.", 13, PitwallTheme.Muted);
            subtitle.Margin = new Thickness(0, 8, 0, 8);
            root.Children.Add(subtitle);
            var explanation = Label("Eerder signaleren: bij 7300 RPM en 100 RPM eerder gaat het licht aan op 7200 RPM. Leeg doel = shiftlight uit voor die auto. Startwaarden moeten nog in LMU worden getest.", 12, PitwallTheme.Muted);
            explanation.Margin = new Thickness(0, 0, 0, 14);
            root.Children.Add(explanation);
            // health() is called during construction, so the delegate must already return a result
            // with a Message here.
            _status = Label(health().Message, 13, PitwallTheme.WarningAmber);
            _status.Margin = new Thickness(0, 0, 0, 18);
            root.Children.Add(_status);

            var cards = new WrapPanel();
            // The settings list is read here once to build the cards. Afterwards only the reset
            // handler reads it again.
            foreach (var setting in _settings.GetTextSettings()) cards.Children.Add(CarCard(setting));
            root.Children.Add(cards);
            // refresh runs last to replace the placeholder caption and orange colour that
            // ActionButton gave the toggle.
            refresh();

            Content = new ScrollViewer
            {
                Content = root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
        }

        private static TextBlock Label(string text, double size, Color color)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = PitwallTheme.Brush(color), TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// MaxLength 5 allows entries such as 7300 or 12000. The box itself does no numeric check,
        /// so whatever SetTextSetting returns for bad input is what the user sees.
        /// </summary>
        private static TextBox Input(string value)
        {
            return new TextBox
            {
                Text = value,
                Height = 34,
                MaxLength = 5,
                FontSize = 17,
                Padding = new Thickness(6, 3, 6, 3),
                Background = PitwallTheme.Brush(PitwallTheme.PanelRaised),
                Foreground = PitwallTheme.Brush(PitwallTheme.Text),
                BorderBrush = PitwallTheme.Brush(PitwallTheme.GridLine)
            };
        }

        /// <summary>
        /// Each card's text boxes, feedback label and handlers are captured by its own lambdas, so
        /// every card keeps separate state. Control names are built from SettingId, for example
        /// Target_, Advance_, Save_ and Reset_ followed by the id.
        /// </summary>
        private Border CarCard(ModuleTextSetting setting)
        {
            var stack = new StackPanel();
            stack.Children.Add(Label(setting.Title, 16, PitwallTheme.Text));
            var explanation = Label(setting.Description, 11, PitwallTheme.Muted);
            explanation.MinHeight = 32;
            explanation.Margin = new Thickness(0, 6, 0, 10);
            stack.Children.Add(explanation);
            // Value is read as target|advance. For example, "7300|100" fills 7300 and 100, and
            // "0|100" leaves the target box empty, which the page text describes as the shift
            // light off for that car.
            var parts = setting.Value.Split('|');
            var rpm = Input(parts[0] == "0" ? "" : parts[0]);
            var advance = Input(parts[1]);
            rpm.Name = "Target_" + setting.SettingId;
            advance.Name = "Advance_" + setting.SettingId;
            stack.Children.Add(Label("Doeltoerental (RPM)", 12, PitwallTheme.Muted));
            stack.Children.Add(rpm);
            var advanceLabel = Label("Eerder signaleren (0–500 RPM)", 12, PitwallTheme.Muted);
            advanceLabel.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(advanceLabel);
            stack.Children.Add(advance);
            var feedback = Label("", 11, PitwallTheme.Muted);
            feedback.MinHeight = 30;
            feedback.Margin = new Thickness(0, 7, 0, 7);
            stack.Children.Add(feedback);
            // Any text change marks the card amber as unsaved. Reset also triggers this when it
            // writes new text, but report runs after it and overwrites the message.
            Action changed = () =>
            {
                feedback.Text = "Gewijzigd · klik Opslaan om toe te passen";
                feedback.Foreground = PitwallTheme.Brush(PitwallTheme.WarningAmber);
            };
            rpm.TextChanged += (sender, e) => changed();
            advance.TextChanged += (sender, e) => changed();
            // Updates both the page status and the card feedback. A null result counts as a
            // failure and shows a fixed failure text in red.
            Action<ModuleActionResult> report = (result) =>
            {
                ShowResult(result);
                feedback.Text = result != null && result.Success ? "Opgeslagen · direct actief in de overlay" : result == null ? "Opslaan mislukt" : result.Message;
                feedback.Foreground = PitwallTheme.Brush(result != null && result.Success ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed);
            };
            // Rebuilds the pipe pair from the boxes. A blank target becomes "0" and both parts are
            // trimmed, so " 7250 " and "150" are saved as "7250|150".
            Action save = () => report(_settings.SetTextSetting(setting.SettingId, (string.IsNullOrWhiteSpace(rpm.Text) ? "0" : rpm.Text.Trim()) + "|" + advance.Text.Trim()));
            var saveButton = PitwallTheme.ActionButton("Opslaan");
            saveButton.Name = "Save_" + setting.SettingId;
            saveButton.Click += (sender, e) => save();
            // Enter in either box saves, and setting Handled marks the key as processed so it is
            // not routed further.
            rpm.KeyDown += (sender, e) => { if (e.Key == Key.Return) { save(); e.Handled = true; } };
            advance.KeyDown += (sender, e) => { if (e.Key == Key.Return) { save(); e.Handled = true; } };
            var reset = PitwallTheme.ActionButton("Herstel");
            reset.Margin = new Thickness(8, 0, 0, 0);
            reset.Name = "Reset_" + setting.SettingId;
            reset.Background = PitwallTheme.Brush(PitwallTheme.GridLine);
            reset.Click += (sender, e) =>
            {
                // Reset is an action named "reset-" plus the SettingId. On success the whole
                // settings list is read again, and only the matching entry is copied back into the
                // boxes, using the same 0-to-empty rule as on load.
                var result = _actions.ExecuteAction("reset-" + setting.SettingId);
                if (result != null && result.Success) foreach (var updated in _settings.GetTextSettings()) if (updated.SettingId == setting.SettingId)
                {
                    var current = updated.Value.Split('|');
                    rpm.Text = current[0] == "0" ? "" : current[0];
                    advance.Text = current[1];
                }
                // report runs whether or not the reset succeeded, so failures also reach the card
                // and the status line.
                report(result);
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(saveButton);
            buttons.Children.Add(reset);
            stack.Children.Add(buttons);
            var card = PitwallTheme.Card(stack);
            card.Width = 310;
            card.Margin = new Thickness(0, 0, 12, 12);
            return card;
        }

        /// <summary>
        /// A null result shows a fixed failure text. Otherwise the result's own message is shown,
        /// green on success and red on failure.
        /// </summary>
        private void ShowResult(ModuleActionResult result)
        {
            _status.Text = result == null ? "Opslaan mislukt" : result.Message;
            _status.Foreground = PitwallTheme.Brush(result != null && result.Success ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed);
        }
    }
}
