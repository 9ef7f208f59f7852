using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelvaRen;

// One contact search view for every moment a signed-in account wants to meet somebody:
// adding a friend, creating a group, or inviting into one. The parent receives the
// chosen account as the dialog's result.
sealed class ContactPicker : Window
{
  private readonly TormebexApi service;
  private readonly Func<Account, Control> avatar;
  private readonly CancellationTokenSource lifetime;
  private readonly TextBox query = Ui.Input("Логин или имя");
  private readonly ListBox people = new() { Background = Ui.Paper, BorderThickness = new(0) };
  private readonly TextBlock status = Ui.PixelText("", 11, false, Ui.Muted);
  private readonly Button find = RosterIcons.DialogAction("Найти", 65);
  private readonly Button more = RosterIcons.DialogAction("Ещё", 56);
  private string phrase = ""; // The phrase behind 'cursor' - 'Ещё' continues what 'Найти' started.
  private string cursor = ""; // The next page's cursor, empty when there is nothing more to ask for.

  public ContactPicker(TormebexApi service, Func<Account, Control> avatar, string title, string action,
    CancellationToken token, string initial = "")
  {
    this.service = service;
    this.avatar = avatar;
    // The linked source ends with either the caller's token or this window, so closing the dialog
    // stops its own searches without cancelling the caller's.
    this.lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
    var use = RosterIcons.EnamelButton(action, 118);
    use.IsEnabled = false; // Nothing selected yet, and an empty search has no match to choose.
    more.IsVisible = false; // Shown only once a search has something more to ask for.
    query.Text = initial;
    query.Padding = new Thickness(6, 2);
    query.FontFamily = Ui.Font;
    Ui.AlignText(query);
    AutomationProperties.SetName(query, "Логин или имя");
    find.Click += async (_, _) => await Find(false);
    more.Click += async (_, _) => await Find(true);
    query.KeyDown += async (_, e) =>
    {
      if (e.Key != Key.Enter) return;
      e.Handled = true;
      await Find(false);
    };
    ScrollViewer.SetHorizontalScrollBarVisibility(people, ScrollBarVisibility.Disabled);
    Ui.StyleScrollBar(people);
    people.Resources["ThemeControlHighlightMidBrush"] = Ui.Brush("#efe8f4");
    AutomationProperties.SetName(people, "Найденные контакты");
    people.SelectionChanged += (_, _) => use.IsEnabled = people.SelectedItem != null;
    use.Click += (_, _) => Choose();
    people.DoubleTapped += (_, e) =>
    {
      // A double-tap lands on some element inside a row, so the code walks up to the enclosing
      // ListBoxItem to read the account from its Tag. A tap outside any row finds none and does
      // nothing.
      if (((e.Source as Control)?.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()?.Tag as Account) is { } person) Close(person);
    };
    people.KeyDown += (_, e) =>
    {
      if (e.Key != Key.Enter) return;
      e.Handled = true;
      Choose();
    };
    var cancel = RosterIcons.DialogAction("Отмена", 72);
    cancel.IsCancel = true;
    cancel.Click += (_, _) => Close();

    var row = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 5 };
    Ui.Add(row, query, 0, 0); Ui.Add(row, find, 0, 1);
    status.IsVisible = false; status.TextWrapping = TextWrapping.Wrap;
    var bottom = new Grid { ColumnDefinitions = new("*,Auto") };
    more.HorizontalAlignment = HorizontalAlignment.Left;
    Ui.Add(bottom, more, 0, 0);
    Ui.Add(bottom, Ui.Row(use, cancel), 0, 1);
    var body = new Grid { RowDefinitions = new("Auto,*,Auto,Auto"), Margin = new(8), RowSpacing = 5 };
    Ui.Add(body, row, 0, 0);
    Ui.Add(body, Ui.Well(people), 1, 0);
    Ui.Add(body, status, 2, 0);
    Ui.Add(body, bottom, 3, 0);
    DeskChrome.ApplyDialog(this, title, 340, 268, body);
    // The field takes the keyboard the moment the window appears. A picker that
    // arrived with initial text runs that text as a search at once.
    Opened += async (_, _) =>
    {
      query.Focus(); query.SelectAll();
      if (!string.IsNullOrWhiteSpace(initial)) await Find(false);
    };
    // Cancelling before disposing lets any pending search see the cancellation, and the checks
    // after its await keep it from touching the closed window.
    Closed += (_, _) => { lifetime.Cancel(); lifetime.Dispose(); };
  }

  // Double-click or Use confirms the selected search row; the dialog closes with its account.
  private void Choose()
  {
    if ((people.SelectedItem as ListBoxItem)?.Tag is Account person) Close(person);
  }

  // One search row: avatar on the left, the two names stacked on the right. The account rides
  // on Tag, and its name and its identifier together are what the accessibility name reads.
  private ListBoxItem Contact(Account person)
  {
    var name = Ui.PixelText(person.Nickname, 12);
    var idline = Ui.PixelText("@" + person.Handle, 11, false, Ui.Muted); // "@handle", as the app writes it.
    name.TextTrimming = idline.TextTrimming = TextTrimming.CharacterEllipsis;
    var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
    text.Children.Add(name); text.Children.Add(idline);
    var cell = new Grid { ColumnDefinitions = new("32,*"), ColumnSpacing = 6 };
    Ui.Add(cell, avatar(person), 0, 0); Ui.Add(cell, text, 0, 1);
    var item = new ListBoxItem { Content = cell, Tag = person, Padding = new(3, 2), HorizontalContentAlignment = HorizontalAlignment.Stretch };
    AutomationProperties.SetName(item, person.Nickname + ", @" + person.Handle);
    return item;
  }

  private void SetStatus(string text)
  {
    status.Text = text;
    // An empty text hides the line, so it takes up no room under the list.
    status.IsVisible = text.Length != 0;
  }

  // Runs a new search, or with 'next' asks for the following page of the current one.
  private async Task Find(bool next)
  {
    // The disabled Найти button doubles as the busy flag, so an Enter or a click that arrives
    // while a request is still out returns here instead of starting a second one.
    if (!find.IsEnabled || next && cursor.Length == 0) return; // A live search's own
                                                               // Enter, or Ещё with nothing more to
                                                               // ask for.
    if (!next)
    {
      // The phrase is fixed here, so later pages keep asking for it even if the field is edited
      // before Ещё is pressed. A leading '@' is dropped, so "@name" and "name" search alike.
      phrase = query.Text?.Trim().TrimStart('@') ?? "";
      cursor = ""; // A brand-new search always starts at the first page.
      // Old rows and Ещё go away before the empty check below, so an empty query leaves an empty
      // list rather than stale results.
      people.Items.Clear(); more.IsVisible = false;
    }
    if (phrase.Length == 0) { SetStatus("Введите логин или имя."); return; }
    // Both buttons stay off for the whole request, and the finally block turns them back on unless
    // the window closed meanwhile.
    find.IsEnabled = more.IsEnabled = false;
    var token = lifetime.Token;
    SetStatus("Поиск…");
    try
    {
      var page = await service.SearchPeople(phrase, cursor, token);
      // Closing the window cancels the token, so a reply that lands after the dialog is gone
      // leaves the list, the cursor and the buttons untouched.
      if (token.IsCancellationRequested) return;
      // A null cursor becomes empty, which is the value that hides Ещё and makes the guard above
      // refuse another page.
      cursor = page.NextCursor ?? "";
      foreach (var person in page.Items) people.Items.Add(Contact(person));
      // Rows pile up across pages, so the "nobody found" text shows only when the first page was
      // already empty.
      SetStatus(people.Items.Count == 0 ? "Никого не нашли." : "");
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    catch (Exception e) { if (!token.IsCancellationRequested) SetStatus(Ui.Error(e)); }
    // Ещё offers only while a next page is real.
    finally { if (!token.IsCancellationRequested) { find.IsEnabled = true;
      more.IsVisible = more.IsEnabled = cursor.Length > 0; } }
  }
}
