/*
 * A WPF page for editing iFlags effects, each drawn as two 8×8 LED matrices plus one colour, and
 * for handing them to the studio module for saving, a timed preview or a factory reset. The
 * constructor loads a profile from the module and builds the controls, then fills the layout and
 * effect selectors from that profile. Every tool edits the selected effect (`_current`) in place
 * inside `_profile`, after storing a one-step undo copy. It then repaints the pixel buttons from
 * the pattern strings. Save, preview and restore pass `_profile` to the module, and after a
 * successful save or restore the profile is fetched again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.UI
{
    /// <summary>
    /// Patterns are 64-character strings in row-major order: '#' marks a lit LED and '.' an unlit
    /// one, so index = row * 8 + column.
    /// </summary>
    public sealed class IFlagsStudioPage : UserControl
    {
        /// <summary>
        /// Required module that supplies and persists the profile and runs previews; the
        /// constructor rejects null.
        /// </summary>
        private readonly IDalroLiaIFlagsStudioModule _studio;
        /// <summary>
        /// Optional callback for the back button; null is allowed and the click then does nothing.
        /// </summary>
        private readonly Action _back;
        private readonly ComboBox _layout = new ComboBox();
        private readonly ComboBox _effects = new ComboBox();
        private readonly TextBlock _status = new TextBlock();
        /// <summary>
        /// Pixel buttons in pattern order: element i draws character i of the matching side's
        /// pattern.
        /// </summary>
        private readonly List<Button> _leftPixels = new List<Button>();
        private readonly List<Button> _rightPixels = new List<Button>();
        private Border _leftCard;
        private Border _rightCard;
        /// <summary>
        /// Working copy of the profile; edits mutate its effect objects directly until Save sends
        /// the whole profile to the module.
        /// </summary>
        private IFlagsStudioProfile _profile;
        /// <summary>
        /// Effect being edited, taken from `_profile.Effects`; null when nothing matches the
        /// selection, and then every edit tool returns early.
        /// </summary>
        private IFlagsStudioEffect _current;
        /// <summary>
        /// Single-level undo snapshot; cleared whenever a different effect is selected.
        /// </summary>
        private IFlagsStudioEffect _undo;
        /// <summary>
        /// True while selectors are refilled, so their SelectionChanged handlers skip work that
        /// LoadSelectors then runs once itself.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Each hex string serves as the swatch colour, its tooltip and its Tag, and ColorClicked
        /// copies the Tag into the effect.
        /// </summary>
        private static readonly string[] Palette = new[] { "#7CFC00", "#FFFF00", "#0080FF", "#FF0000", "#00FF40", "#B026FF", "#FF8C00", "#FFFFFF" };

        public IFlagsStudioPage(IDalroLiaIFlagsStudioModule studio, Action back)
        {
            if (studio == null) throw new ArgumentNullException("studio");
            _studio = studio;
            _back = back;
            _profile = _studio.GetStudioProfile();
            Background = PitwallTheme.Brush(PitwallTheme.Carbon);
            // BuildPage must run before LoadSelectors, because LoadSelectors reads `_layout` items
            // and toggles `_leftCard` and `_rightCard`, which exist only once the page is built.
            Content = BuildPage();
            LoadSelectors();
        }

        private UIElement BuildPage()
        {
            StackPanel root = new StackPanel { Margin = new Thickness(28) };
            root.Children.Add(BuildHeader());
            root.Children.Add(BuildModeBar());

            StackPanel color = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            color.Children.Add(SectionLabel("KLEUR"));
            WrapPanel swatches = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (string hex in Palette)
            {
                Button swatch = new Button
                {
                    Tag = hex,
                    Width = 38,
                    Height = 30,
                    Margin = new Thickness(0, 0, 7, 0),
                    Background = BrushFromHex(hex),
                    BorderBrush = PitwallTheme.Brush(PitwallTheme.GridLine),
                    BorderThickness = new Thickness(2),
                    ToolTip = hex
                };
                swatch.Click += ColorClicked;
                swatches.Children.Add(swatch);
            }
            color.Children.Add(swatches);
            root.Children.Add(color);

            WrapPanel tools = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            // "Vol vlak" lights all 64 cells and "Wissen" clears them; both write only the sides
            // shown by the current layout.
            AddTool(tools, "Vol vlak", delegate { ApplyBoth(Solid('#')); });
            AddTool(tools, "Rand", delegate { ApplyBoth(BorderPattern()); });
            AddTool(tools, "Pijlen", delegate { ApplyArrows(); });
            AddTool(tools, "Wissen", delegate { ApplyBoth(Solid('.')); });
            AddTool(tools, "Links → rechts", delegate { CopyLeftToRight(); });
            AddTool(tools, "Rechts → links", delegate { CopyRightToLeft(); });
            AddTool(tools, "Spiegelen", delegate { MirrorBoth(); });
            AddTool(tools, "Ongedaan", delegate { Undo(); });
            root.Children.Add(tools);

            WrapPanel matrices = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            // The "L" and "R" prefixes become part of each pixel's Tag, and PixelClicked uses them
            // to pick the side to edit.
            _leftCard = BuildMatrixCard("FYSIEK LINKS", "L", _leftPixels);
            _rightCard = BuildMatrixCard("FYSIEK RECHTS", "R", _rightPixels);
            matrices.Children.Add(_leftCard);
            matrices.Children.Add(_rightCard);
            root.Children.Add(matrices);

            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            Button save = PitwallTheme.ActionButton("Opslaan voor race");
            save.Click += delegate { Save(); };
            save.Margin = new Thickness(0, 0, 10, 0);
            actions.Children.Add(save);
            Button preview = PitwallTheme.ActionButton("Live voorbeeld · 15 sec");
            preview.Click += delegate { StartPreview(); };
            preview.Margin = new Thickness(0, 0, 10, 0);
            actions.Children.Add(preview);
            Button stop = PitwallTheme.ActionButton("Test uit");
            stop.Background = PitwallTheme.Brush(PitwallTheme.PanelRaised);
            stop.Click += delegate { StopPreview(); };
            stop.Margin = new Thickness(0, 0, 10, 0);
            actions.Children.Add(stop);
            Button defaults = PitwallTheme.ActionButton("Fabrieksontwerp");
            defaults.Background = PitwallTheme.Brush(PitwallTheme.PanelRaised);
            defaults.Click += delegate { RestoreDefaults(); };
            actions.Children.Add(defaults);
            root.Children.Add(actions);

            _status.Text = "● ONTWERPSTAND   Test tijdelijk; opslaan activeert voor races.";
            _status.Foreground = PitwallTheme.Brush(PitwallTheme.SignalGreen);
            _status.FontFamily = new FontFamily("Consolas");
            _status.FontSize = 11;
            _status.Margin = new Thickness(1, 12, 0, 0);
            root.Children.Add(_status);

            // Horizontal scrolling is disabled, so the WrapPanels wrap the two matrix cards and
            // the button rows instead of widening the page.
            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = root
            };
        }

        private UIElement BuildHeader()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel texts = new StackPanel();
            texts.Children.Add(new TextBlock { Text = "DALROLIA // iFLAGS STUDIO", Foreground = PitwallTheme.Brush(PitwallTheme.RacingOrange), FontFamily = new FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold });
            texts.Children.Add(new TextBlock { Text = "EFFECTEN ONTWERPEN", Foreground = PitwallTheme.Brush(PitwallTheme.Text), FontSize = 27, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) });
            texts.Children.Add(new TextBlock { Text = "Test 15 seconden; Opslaan voor race maakt het ontwerp actief.", Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontSize = 13 });
            grid.Children.Add(texts);
            Button back = PitwallTheme.ActionButton("Terug naar iFlags");
            back.Background = PitwallTheme.Brush(PitwallTheme.PanelRaised);
            back.Click += delegate { if (_back != null) _back(); };
            Grid.SetColumn(back, 1);
            grid.Children.Add(back);
            return grid;
        }

        private UIElement BuildModeBar()
        {
            Grid grid = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel left = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            left.Children.Add(SectionLabel("OPSTELLING"));
            ConfigureSelector(_layout);
            // Tags are the layout mode strings stored in `_profile.LayoutMode` and compared by
            // RefreshLayout and the edit tools.
            _layout.Items.Add(Choice("Twee iFlags", "dual"));
            _layout.Items.Add(Choice("Eén iFlag links", "single-left"));
            _layout.Items.Add(Choice("Eén iFlag rechts", "single-right"));
            _layout.SelectionChanged += LayoutChanged;
            left.Children.Add(_layout);
            grid.Children.Add(PitwallTheme.Card(left));
            StackPanel right = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            right.Children.Add(SectionLabel("KIES EFFECT"));
            ConfigureSelector(_effects);
            _effects.SelectionChanged += EffectChanged;
            right.Children.Add(_effects);
            Border rightCard = PitwallTheme.Card(right);
            Grid.SetColumn(rightCard, 1);
            grid.Children.Add(rightCard);
            return grid;
        }

        private Border BuildMatrixCard(string title, string side, IList<Button> pixels)
        {
            StackPanel card = new StackPanel();
            card.Children.Add(new TextBlock { Text = title, Foreground = PitwallTheme.Brush(PitwallTheme.Text), HorizontalAlignment = HorizontalAlignment.Center, FontFamily = new FontFamily("Consolas"), FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
            Grid grid = new Grid();
            // One loop adds both the 8 rows and the 8 columns, each sized to its content.
            for (int r = 0; r < 8; r++) { grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); }
            for (int i = 0; i < 64; i++)
            {
                Button pixel = new Button
                {
                    Tag = side + ":" + i,
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(1),
                    Background = PitwallTheme.Brush(PitwallTheme.PanelRaised),
                    BorderBrush = PitwallTheme.Brush(PitwallTheme.GridLine),
                    BorderThickness = new Thickness(1)
                };
                pixel.Click += PixelClicked;
                // Cell i sits at row i / 8 and column i % 8; for example i = 19 goes to row 2,
                // column 3, matching pattern index 2 * 8 + 3.
                Grid.SetRow(pixel, i / 8);
                Grid.SetColumn(pixel, i % 8);
                grid.Children.Add(pixel);
                pixels.Add(pixel);
            }
            card.Children.Add(grid);
            Border border = PitwallTheme.Card(card);
            border.Width = 310;
            border.Padding = new Thickness(16);
            border.Margin = new Thickness(0, 0, 14, 0);
            return border;
        }

        /// <summary>
        /// Rebuilds the effect list from `_profile`, selects the stored layout and the first
        /// effect, and then applies both once with the guard off.
        /// </summary>
        private void LoadSelectors()
        {
            _loading = true;
            _effects.Items.Clear();
            foreach (IFlagsStudioEffect effect in _profile.Effects)
                _effects.Items.Add(Choice(effect.DisplayName, effect.EffectId));
            // When no item matches the stored mode, SelectByTag falls back to the first item
            // ("dual"), but `_profile.LayoutMode` stays unchanged until the user picks a layout.
            SelectByTag(_layout, _profile.LayoutMode);
            if (_effects.Items.Count > 0) _effects.SelectedIndex = 0;
            _loading = false;
            SelectCurrentEffect();
            RefreshLayout();
        }

        private void LayoutChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            ComboBoxItem item = _layout.SelectedItem as ComboBoxItem;
            if (item == null) return;
            // The chosen Tag is written straight into the profile, so it is saved with the next
            // Save and controls which sides the tools edit.
            _profile.LayoutMode = Convert.ToString(item.Tag);
            RefreshLayout();
        }

        private void EffectChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            SelectCurrentEffect();
        }

        /// <summary>
        /// Looks up the selected item's Tag among the profile's effects, ignoring case, and makes
        /// that effect current. The undo snapshot belonged to the previous effect, so it is
        /// dropped.
        /// </summary>
        private void SelectCurrentEffect()
        {
            ComboBoxItem item = _effects.SelectedItem as ComboBoxItem;
            string id = item == null ? string.Empty : Convert.ToString(item.Tag);
            _current = _profile.Effects.FirstOrDefault(delegate(IFlagsStudioEffect effect) { return string.Equals(effect.EffectId, id, StringComparison.OrdinalIgnoreCase); });
            _undo = null;
            RefreshPixels();
        }

        /// <summary>
        /// Only the exact strings "single-right" and "single-left" hide a card; any other mode
        /// value shows both.
        /// </summary>
        private void RefreshLayout()
        {
            string mode = _profile.LayoutMode;
            _leftCard.Visibility = mode == "single-right" ? Visibility.Collapsed : Visibility.Visible;
            _rightCard.Visibility = mode == "single-left" ? Visibility.Collapsed : Visibility.Visible;
        }

        private void PixelClicked(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            Button button = sender as Button;
            // Tags look like "L:12", giving side "L" and index 12, which is row 1, column 4.
            string[] parts = Convert.ToString(button.Tag).Split(':');
            int index;
            if (parts.Length != 2 || !int.TryParse(parts[1], out index) || index < 0 || index >= 64) return;
            RememberUndo();
            // Any side other than "L" is treated as the right matrix.
            if (parts[0] == "L") _current.LeftPattern = Toggle(_current.LeftPattern, index); else _current.RightPattern = Toggle(_current.RightPattern, index);
            RefreshPixels();
        }

        private void ColorClicked(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            RememberUndo();
            _current.ColorHex = Convert.ToString(((Button)sender).Tag);
            RefreshPixels();
        }

        /// <summary>
        /// Sets the pattern on each side the layout shows: "single-right" leaves the left pattern
        /// untouched and "single-left" leaves the right one untouched.
        /// </summary>
        private void ApplyBoth(string pattern)
        {
            if (_current == null) return;
            RememberUndo();
            if (_profile.LayoutMode != "single-right") _current.LeftPattern = pattern;
            if (_profile.LayoutMode != "single-left") _current.RightPattern = pattern;
            RefreshPixels();
        }

        private void ApplyArrows()
        {
            if (_current == null) return;
            RememberUndo();
            // The right arrow is the left arrow mirrored, so in dual mode the two arrows point
            // away from each other.
            if (_profile.LayoutMode != "single-right") _current.LeftPattern = Arrow(true);
            if (_profile.LayoutMode != "single-left") _current.RightPattern = Arrow(false);
            RefreshPixels();
        }

        /// <summary>
        /// Copying between sides only makes sense when both matrices are shown, so any layout other
        /// than "dual" makes this a no-op.
        /// </summary>
        private void CopyLeftToRight() { if (_current == null || _profile.LayoutMode != "dual") return; RememberUndo(); _current.RightPattern = _current.LeftPattern; RefreshPixels(); }
        private void CopyRightToLeft() { if (_current == null || _profile.LayoutMode != "dual") return; RememberUndo(); _current.LeftPattern = _current.RightPattern; RefreshPixels(); }
        /// <summary>
        /// Mirrors each shown side within itself; the sides are not swapped.
        /// </summary>
        private void MirrorBoth() { if (_current == null) return; RememberUndo(); if (_profile.LayoutMode != "single-right") _current.LeftPattern = Mirror(_current.LeftPattern); if (_profile.LayoutMode != "single-left") _current.RightPattern = Mirror(_current.RightPattern); RefreshPixels(); }

        /// <summary>
        /// Swaps the current state with the snapshot instead of discarding it, so a second Undo
        /// re-applies the change. Only colour and the two patterns are restored; id and name are
        /// left as they are.
        /// </summary>
        private void Undo()
        {
            if (_current == null || _undo == null) return;
            IFlagsStudioEffect value = CloneEffect(_current);
            _current.ColorHex = _undo.ColorHex;
            _current.LeftPattern = _undo.LeftPattern;
            _current.RightPattern = _undo.RightPattern;
            _undo = value;
            RefreshPixels();
        }

        private void Save()
        {
            // The module receives the whole working profile, including layout and edits to effects
            // other than the selected one.
            ModuleActionResult result = _studio.SaveStudioProfile(_profile);
            SetStatus(result);
            // After a successful save the profile is reloaded from the module, and _current is
            // pointed at the same effect in it, so later edits land in the reloaded profile.
            if (result != null && result.Success) { _profile = _studio.GetStudioProfile(); SelectCurrentEffect(); }
        }

        private void StartPreview()
        {
            // The preview is given the working profile, so unsaved edits can be tried; with no
            // effect selected it reports a local failure and does not call the module.
            if (_current == null) SetStatus(ModuleActionResult.Failed("Kies eerst een effect.")); else SetStatus(_studio.StartStudioPreview(_profile, _current.EffectId));
        }

        private void StopPreview()
        {
            SetStatus(_studio.StopStudioPreview());
        }

        private void RestoreDefaults()
        {
            ModuleActionResult result = _studio.RestoreStudioDefaults();
            SetStatus(result);
            // LoadSelectors runs after the reload so the effect list, layout and pixels come from
            // the restored profile; the selection goes back to the first effect.
            if (result != null && result.Success) { _profile = _studio.GetStudioProfile(); LoadSelectors(); }
        }

        private void SetStatus(ModuleActionResult result)
        {
            bool success = result != null && result.Success;
            // A null result is shown as a failure with its own message, so a module that returns
            // nothing still updates the status line.
            _status.Text = "● " + (success ? "GEREED" : "FOUT") + "   " + (result == null ? "Geen resultaat ontvangen." : result.Message);
            _status.Foreground = PitwallTheme.Brush(success ? PitwallTheme.SignalGreen : PitwallTheme.FaultRed);
        }

        /// <summary>
        /// Each edit tool calls this before changing anything, so the snapshot holds the state from
        /// just before the latest edit.
        /// </summary>
        private void RememberUndo() { _undo = CloneEffect(_current); }

        private void RefreshPixels()
        {
            if (_current == null) return;
            RefreshSide(_leftPixels, _current.LeftPattern, _current.ColorHex);
            RefreshSide(_rightPixels, _current.RightPattern, _current.ColorHex);
        }

        /// <summary>
        /// A pattern that is null or not exactly 64 characters shows every cell unlit instead of
        /// indexing past its end. Lit cells use the effect colour for both fill and border.
        /// </summary>
        private static void RefreshSide(IList<Button> buttons, string pattern, string color)
        {
            for (int index = 0; index < buttons.Count; index++)
            {
                bool active = pattern != null && pattern.Length == 64 && pattern[index] == '#';
                buttons[index].Background = active ? BrushFromHex(color) : PitwallTheme.Brush(PitwallTheme.PanelRaised);
                buttons[index].BorderBrush = active ? BrushFromHex(color) : PitwallTheme.Brush(PitwallTheme.GridLine);
            }
        }

        private static void AddTool(Panel panel, string label, Action action)
        {
            Button button = PitwallTheme.ActionButton(label);
            button.Height = 34;
            button.Margin = new Thickness(0, 0, 8, 8);
            // The lambda defers the call, so each button runs its own action only when clicked.
            button.Click += delegate { action(); };
            panel.Children.Add(button);
        }

        private static TextBlock SectionLabel(string text)
        {
            return new TextBlock { Text = text, Foreground = PitwallTheme.Brush(PitwallTheme.Muted), FontFamily = new FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold };
        }

        private static void ConfigureSelector(ComboBox selector)
        {
            selector.Height = 34;
            selector.Margin = new Thickness(0, 8, 0, 0);
            selector.Background = PitwallTheme.Brush(PitwallTheme.PanelRaised);
            selector.Foreground = PitwallTheme.Brush(PitwallTheme.Carbon);
            selector.BorderBrush = PitwallTheme.Brush(PitwallTheme.GridLine);
        }

        private static ComboBoxItem Choice(string text, string value)
        {
            return new ComboBoxItem { Content = text, Tag = value };
        }

        /// <summary>
        /// Matches Tags ignoring case; when nothing matches it selects the first item, and an empty
        /// list keeps its current selection.
        /// </summary>
        private static void SelectByTag(ComboBox selector, string value)
        {
            for (int index = 0; index < selector.Items.Count; index++)
            {
                ComboBoxItem item = selector.Items[index] as ComboBoxItem;
                if (item != null && string.Equals(Convert.ToString(item.Tag), value, StringComparison.OrdinalIgnoreCase)) { selector.SelectedIndex = index; return; }
            }
            if (selector.Items.Count > 0) selector.SelectedIndex = 0;
        }

        /// <summary>
        /// A shallow copy of the five properties; all of them are strings, which are immutable, so
        /// the snapshot is not affected by later edits to the source.
        /// </summary>
        private static IFlagsStudioEffect CloneEffect(IFlagsStudioEffect source)
        {
            if (source == null) return null;
            return new IFlagsStudioEffect { EffectId = source.EffectId, DisplayName = source.DisplayName, ColorHex = source.ColorHex, LeftPattern = source.LeftPattern, RightPattern = source.RightPattern };
        }

        /// <summary>
        /// Flips a single cell: '#' becomes '.', and any other character becomes '#', so a cell
        /// holding an unexpected character turns lit.
        /// </summary>
        private static string Toggle(string pattern, int index)
        {
            char[] chars = pattern.ToCharArray();
            chars[index] = chars[index] == '#' ? '.' : '#';
            return new string(chars);
        }

        private static string Solid(char value) { return new string(value, 64); }

        /// <summary>
        /// Lights the outer ring of the 8×8 grid: rows 0 and 7 and columns 0 and 7, which gives 28
        /// lit cells around 36 unlit ones.
        /// </summary>
        private static string BorderPattern()
        {
            char[] chars = Solid('.').ToCharArray();
            for (int row = 0; row < 8; row++)
                for (int column = 0; column < 8; column++)
                    if (row == 0 || row == 7 || column == 0 || column == 7) chars[row * 8 + column] = '#';
            return new string(chars);
        }

        private static string Arrow(bool left)
        {
            // Each array holds 8 rows of 8 characters, which join into one 64-character pattern.
            // The `left` arrow's tip is at column 0 on rows 3 and 4, and the other array is its
            // exact horizontal mirror.
            string[] rows = left
                ? new[] { "...#....", "..##....", ".###....", "#######.", "#######.", ".###....", "..##....", "...#...." }
                : new[] { "....#...", "....##..", "....###.", ".#######", ".#######", "....###.", "....##..", "....#..." };
            return string.Join(string.Empty, rows);
        }

        /// <summary>
        /// Reverses the columns inside each row, so cell (row, 0) swaps with (row, 7); row 0
        /// "#......." becomes ".......#". Every index up to 63 is read, so the input must hold at
        /// least 64 characters.
        /// </summary>
        private static string Mirror(string pattern)
        {
            char[] mirrored = new char[64];
            for (int row = 0; row < 8; row++)
                for (int column = 0; column < 8; column++)
                    mirrored[row * 8 + column] = pattern[row * 8 + (7 - column)];
            return new string(mirrored);
        }

        private static SolidColorBrush BrushFromHex(string value)
        {
            // ColorConverter parses strings such as "#FF8C00". Any exception, for example from
            // text that is not a colour, falls back to the theme's text brush, so an odd ColorHex
            // still paints.
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
            catch { return PitwallTheme.Brush(PitwallTheme.Text); }
        }
    }
}
