// Part of the platform stand-in (a device's screen and touch, not here): shows the current page as text (its
// visible text, the names of the controls a command can reach, the list's rows, the open dialogs) and carries out
// typed commands on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Acr.UserDialogs;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Shop.Mobile.Host
{
    public class Screen
    {
        public const string Help =
            "commands: tap <name or text> [row]   row <n>   type <name or placeholder_with_underscores> <text>   back   yes   no   ok   show   wait <seconds>   quit";

        Page shown;
        string printed;

        /// <summary>The page on top: the last popup, else the last modal page, else the main page.</summary>
        public static Page Current()
        {
            if (PopupNavigation.PopupStack.Count > 0)
                return PopupNavigation.PopupStack.Last();
            var main = Application.Current.MainPage;
            var modal = main.Navigation.ModalStack;
            return modal.Count > 0 ? modal.Last() : main;
        }

        /// <summary>Prints the screen when it differs from the one printed last; tells pages they appear.</summary>
        public void PrintIfChanged()
        {
            if (Application.Current?.MainPage == null)
                return;
            var page = Current();
            if (page != shown)
            {
                shown?.SendDisappearing();
                shown = page;
                page.SendAppearing();
            }
            var text = Render(page);
            if (text != printed)
            {
                printed = text;
                Console.Write(text + "> ");
            }
        }

        public void Reprint() => printed = null;

        public static string Render(Page page)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("===== " + Title(page) + " =====");
            foreach (var line in Lines(page))
                sb.AppendLine(line);
            var dialogs = (UserDialogs)UserDialogs.Instance;
            if (dialogs.Loading != null)
                sb.AppendLine("(loading: " + dialogs.Loading + ")");
            foreach (var alert in dialogs.Alerts)
                sb.AppendLine("!! " + alert + "   [ok]");
            var confirm = dialogs.OpenConfirm;
            if (confirm != null)
                sb.AppendLine("?? " + confirm.Title + " " + confirm.Message + "   [yes] " + confirm.OkText + " / [no] " + confirm.CancelText);
            return sb.ToString();
        }

        static string Title(Page page) =>
            string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title + " (" + page.GetType().Name + ")";

        static IEnumerable<string> Lines(Element e)
        {
            switch (e)
            {
                case FlyoutPage f:
                    yield return "--- menu: " + Title(f.Flyout);
                    foreach (var l in Lines(f.Flyout)) yield return "  " + l;
                    yield return "--- " + Title(f.Detail);
                    foreach (var l in Lines(f.Detail)) yield return "  " + l;
                    break;
                case ListView list:
                    // Every row is printed, where a device's ListView shows only the rows scrolled
                    // into view.
                    for (int i = 0; i < list.TemplatedItems.Count; i++)
                    {
                        // Only ViewCell rows show their text, so a TextCell row prints empty
                        // although a device would show its Text.
                        var row = list.TemplatedItems[i] is ViewCell cell ? Lines(cell.View) : Enumerable.Empty<string>();
                        yield return "row " + i + " (" + list.TemplatedItems[i].BindingContext?.GetType().Name + "): " + string.Join(" | ", row);
                    }
                    break;
                default:
                    var own = Text(e);
                    if (own != null)
                        yield return own;
                    foreach (var child in Children(e))
                        foreach (var l in Lines(child))
                            yield return l;
                    break;
            }
        }

        /// <summary>The element's own visible text, with its name when a command can reach it.</summary>
        static string Text(Element e)
        {
            string tag = string.IsNullOrEmpty(e.StyleId) ? "" : "[" + e.StyleId + "] ";
            switch (e)
            {
                case Label l when l.GestureRecognizers.Count > 0:
                    return tag + l.Text;
                case Label l:
                    return string.IsNullOrEmpty(l.Text) ? null : l.Text;
                case Button b:
                    return tag + "<" + (string.IsNullOrEmpty(b.Text) ? (b.ImageSource as FileImageSource)?.File : b.Text) + ">";
                case Entry en:
                    return tag + "entry \"" + (en.IsPassword ? new string('*', (en.Text ?? "").Length) : en.Text) + "\" (" + en.Placeholder + ")";
                case SearchBar s:
                    return tag + "search \"" + s.Text + "\" (" + s.Placeholder + ")";
                default:
                    return null;
            }
        }

        static IEnumerable<Element> Children(Element e)
        {
            switch (e)
            {
                case ContentPage p: return new Element[] { p.Content };
                case ContentView v: return new Element[] { v.Content };
                case ScrollView s: return new Element[] { s.Content };
                case Layout<View> l: return l.Children;
                default: return Enumerable.Empty<Element>();
            }
        }

        /// <summary>Every element of the page a command can reach, or of one list row.</summary>
        static IEnumerable<Element> Reachable(Element e, int? row)
        {
            if (e is FlyoutPage f)
                return Reachable(f.Flyout, row).Concat(Reachable(f.Detail, row));
            if (e is ListView list)
                return row == null ? new[] { e }
                    : row < list.TemplatedItems.Count && list.TemplatedItems[row.Value] is ViewCell cell ? Reachable(cell.View, null)
                    : Enumerable.Empty<Element>();
            var self = row == null ? new[] { e } : Array.Empty<Element>();
            return self.Concat(Children(e).SelectMany(c => Reachable(c, row)));
        }

        static Element Find(string what, int? row) =>
            Reachable(Current(), row).FirstOrDefault(e => e.StyleId == what)
            ?? Reachable(Current(), row).FirstOrDefault(e =>
                string.Equals((e as Button)?.Text ?? (e as Label)?.Text ?? (e as InputView)?.Placeholder ?? (e as SearchBar)?.Placeholder,
                    what, StringComparison.OrdinalIgnoreCase));

        /// <summary>Carries out one command; answers what went wrong, or null.</summary>
        public string Execute(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return null;
            var dialogs = (UserDialogs)UserDialogs.Instance;
            switch (words[0].ToLowerInvariant())
            {
                case "tap" when words.Length >= 2:
                    int? row = null;
                    var name = string.Join(" ", words.Skip(1));
                    if (words.Length >= 3 && int.TryParse(words[^1], out var r))
                    {
                        row = r;
                        name = string.Join(" ", words.Skip(1).Take(words.Length - 2));
                    }
                    var target = Find(name, row);
                    if (target is Button button)
                        button.SendClicked();
                    else if (target is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                            tap.SendTapped(view);
                    else
                        return "nothing to tap called " + name;
                    return null;
                case "row" when words.Length == 2 && int.TryParse(words[1], out var index):
                    var list = Reachable(Current(), null).OfType<ListView>().FirstOrDefault();
                    if (list == null || index >= list.TemplatedItems.Count)
                        return "no row " + index;
                    list.NotifyRowTapped(index, list.TemplatedItems[index]);
                    return null;
                case "type" when words.Length >= 2:
                    var field = Find(words[1].Replace('_', ' '), null);
                    var text = string.Join(" ", words.Skip(2));
                    if (field is Entry entry)
                        entry.Text = text;
                    else if (field is SearchBar search)
                        search.Text = text;
                    else
                        return "no entry called " + words[1];
                    return null;
                // Only popups and modal pages are closed. Android's back button would also pop a
                // page pushed on a NavigationPage, which here answers "nothing to go back from".
                case "back":
                    if (PopupNavigation.PopupStack.Count > 0)
                        PopupNavigation.PopAsync();
                    else if (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
                        Application.Current.MainPage.Navigation.PopModalAsync();
                    else
                        return "nothing to go back from";
                    return null;
                case "yes":
                case "no":
                    if (dialogs.OpenConfirm == null)
                        return "no question is open";
                    dialogs.Answer(words[0] == "yes");
                    return null;
                case "ok":
                    // This dismisses every open alert at once, where a device's ok closes only the
                    // alert it belongs to.
                    dialogs.Alerts.Clear();
                    return null;
                case "show":
                    Reprint();
                    return null;
                default:
                    return Help;
            }
        }
    }
}
