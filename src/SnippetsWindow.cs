/*
 * Edits the account's snippets, each a trigger phrase and the text typed for it, in a small
 * window. Load fills an in-memory list from the API, and the list box mirrors that list's triggers
 * at the same indexes. Edits in the two text boxes rewrite the selected snippet in memory, and
 * Save sends the whole list and takes the server's reply as the new list. A loading flag keeps the
 * handlers from feeding each other while code changes the selection or the text boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Oblerio
{
    /// <summary>
    /// Snippets live on the account so every device expands the same ones, saved all at once.
    /// </summary>
    public sealed class SnippetsWindow : Window
    {
        /// <summary>
        /// The working copy. Index i here is row i of the list box, and every change to this list
        /// is followed by Refresh or a row update in Edit.
        /// </summary>
        private readonly List<Snippet> items = new();
        private readonly ListBox list = new() { Height = 150, Margin = new Thickness(0, 0, 0, 10) };
        private readonly TextBox trigger = new() { Padding = new Thickness(6, 4, 6, 4), MaxLength = 60 };
        private readonly TextBox expansion = new() { Padding = new Thickness(6, 4, 6, 4), MaxLength = 4000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly TextBlock status = new() { Foreground = Brushes.DimGray, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly Button save;
        /// <summary>
        /// Set while code changes the list or text boxes. Edit and ShowSelected return early while
        /// it is set, so programmatic changes are not taken as user edits.
        /// </summary>
        private bool loading;

        public SnippetsWindow()
        {
            Title = "Oblerio Snippets";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(251, 251, 249));
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 14;

            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock { Text = "Say the name, like \"my address\" or \"my sign-off\", and Oblerio types the text exactly. Works on every device you sign in on.",
                Foreground = Brushes.DimGray, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            panel.Children.Add(list);
            panel.Children.Add(Label("Say"));
            panel.Children.Add(trigger);
            panel.Children.Add(Label("Oblerio types"));
            panel.Children.Add(expansion);

            var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            buttons.Children.Add(Button("Add", Add));
            buttons.Children.Add(Button("Remove", Remove));
            // Kept in a field because Load and Save turn it off while a request runs.
            save = Button("Save", () => Save(), dark: true);
            buttons.Children.Add(save);
            panel.Children.Add(buttons);

            panel.Children.Add(status);
            Content = panel;

            list.SelectionChanged += (_, _) => ShowSelected();
            // Each keystroke replaces the selected record with a copy holding the new trigger, so
            // the in-memory list is always current.
            trigger.TextChanged += (_, _) => Edit(s => s with { Trigger = trigger.Text });
            expansion.TextChanged += (_, _) => Edit(s => s with { Expansion = expansion.Text });
            // The list is fetched once the window is shown; a fetch failure appears in the status
            // line and keeps Save off, since saving the local set would replace the account's.
            Loaded += async (_, _) => await Load();
        }

        private async Task Load()
        {
            status.Text = "Loading…";
            save.IsEnabled = false;
            try
            {
                items.Clear();
                items.AddRange(await Api.Snippets());
                save.IsEnabled = true;
                Refresh();
                status.Text = items.Count == 0 ? "No snippets yet. Click Add to make one." : "";
            }
            catch (Exception e)
            {
                status.Text = "Couldn't load your snippets: " + e.Message;
            }
        }

        private void Add()
        {
            // The new snippet gets a fresh GUID as its id and sample text, which the select-all
            // below lets the user overwrite by typing.
            items.Add(new Snippet(Guid.NewGuid().ToString(), "my sign-off", "Best,\nYour name"));
            Refresh(items.Count - 1);
            trigger.Focus();
            trigger.SelectAll();
        }

        private void Remove()
        {
            if (list.SelectedIndex < 0) return;
            items.RemoveAt(list.SelectedIndex);
            // The list box still has the removed row, so its index is clamped to the new count.
            // Removing row 2 of 3 selects row 1, and removing the only row gives -1, which clears
            // and disables both boxes.
            Refresh(Math.Min(list.SelectedIndex, items.Count - 1));
        }

        private async Task Save()
        {
            // Every snippet is checked, not just the selected one, and the first with a blank side
            // is selected so the user sees which.
            var broken = items.FindIndex(s => string.IsNullOrWhiteSpace(s.Trigger) || string.IsNullOrWhiteSpace(s.Expansion));
            if (broken >= 0)
            {
                Refresh(broken);
                status.Text = "Each snippet needs both what you say and what Oblerio types.";
                return;
            }
            save.IsEnabled = false;
            status.Text = "Saving…";
            try
            {
                // A snapshot of what is sent, compared after the await to tell whether the user
                // edited during the request.
                var sent = items.ToList();
                var saved = await Api.SaveSnippets(sent);
                // The server's copy replaces the local one, so the list shows exactly what the
                // account now holds; edits made while the request ran stay for the next save.
                if (items.SequenceEqual(sent))
                {
                    items.Clear();
                    items.AddRange(saved);
                    Refresh();
                }
                // Names the first saved trigger as an example, or "my address" when the list is
                // empty.
                status.Text = "Saved. Say \"" + (items.FirstOrDefault()?.Trigger ?? "my address") + "\" while dictating to use it.";
            }
            catch (Exception e)
            {
                status.Text = "Couldn't save: " + e.Message;
            }
            finally
            {
                save.IsEnabled = true;
            }
        }

        /// <summary>Keeps the edited pair in memory; it becomes one row per snippet since triggers are the list label.</summary>
        private void Edit(Func<Snippet, Snippet> change)
        {
            if (loading || list.SelectedIndex < 0) return;
            var index = list.SelectedIndex;
            // Replacing the row's text can reset the list box's selection, so the index is put
            // back with the flag set. Otherwise ShowSelected would rewrite the box the user is
            // typing in.
            items[index] = change(items[index]);
            loading = true;
            list.Items[index] = items[index].Trigger;
            list.SelectedIndex = index;
            loading = false;
        }

        private void Refresh(int select = -1)
        {
            loading = true;
            list.Items.Clear();
            foreach (var s in items) list.Items.Add(s.Trigger);
            // Without a valid select index, the first row is chosen, or none when the list is
            // empty.
            list.SelectedIndex = select >= 0 ? select : (items.Count > 0 ? 0 : -1);
            loading = false;
            // Called after the flag is cleared so the boxes show the new selection.
            ShowSelected();
        }

        private void ShowSelected()
        {
            if (loading) return;
            loading = true;
            var current = list.SelectedIndex >= 0 ? items[list.SelectedIndex] : null;
            trigger.Text = current?.Trigger ?? "";
            expansion.Text = current?.Expansion ?? "";
            trigger.IsEnabled = expansion.IsEnabled = current != null;
            loading = false;
        }

        private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 4) };

        /// <summary>
        /// Wraps a click handler; dark gives the white-on-black style used for Save.
        /// </summary>
        private static Button Button(string label, Action click, bool dark = false)
        {
            var button = new Button { Content = label, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 6) };
            button.Background = dark ? Brushes.Black : Brushes.White;
            button.Foreground = dark ? Brushes.White : Brushes.Black;
            button.Click += (_, _) => click();
            return button;
        }
    }
}
