/*
 * Shows a group chat's members with presence and drives membership changes. Refresh reads the
 * group through the API, rebuilds the rows only when the owner, members or invitations differ, and
 * reports title changes through setTitle. Each accepted member's row registers its presence label
 * and icon in statuses, so UpdatePresence can repaint presence from the directory without a
 * rebuild. Owner actions and leaving go through a prompt dialog to Change, which applies the
 * returned group or closes the tab when none comes back. Once the token is canceled, reads, menus
 * and changes stop.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace BelvaRen;

/// <summary>Member roster for a group chat with presence per member.
/// The owner manages membership from its menus; other members may
/// leave the group.</summary>
internal sealed class GroupRoster : Border
{
    private readonly TormebexApi api; private readonly DirectoryWindow directory;
    private readonly Account self; private readonly string id;
    private readonly CancellationToken token;
    private readonly Action<string> setTitle; private readonly Action closeTab;
    private readonly Action<string> showProfile;
    private readonly TextBlock heading = Ui.PixelText("Участники", 11, true);
    private readonly TextBlock feedback = Ui.PixelText("", 10, false, Ui.Muted);
    private readonly StackPanel rows = new() { Spacing = 1 };
    private readonly Button groupMenu;
    /// <summary>
    /// One entry per accepted member row, refilled by each RenderMembers; invited rows have no
    /// presence and are not listed.
    /// </summary>
    private readonly List<(Account Person, TextBlock Label, Image Icon)> statuses = new();
    private ChatGroupDetails? group;
    /// <summary>
    /// reading marks a Refresh in progress; queued asks that loop to read once more because a
    /// forced refresh arrived meanwhile.
    /// </summary>
    private bool reading, queued;
    private bool changing;
    /// <summary>
    /// Environment.TickCount64 value in milliseconds of the last successful read, used for the
    /// 20-second throttle in Refresh.
    /// </summary>
    private long latestRead;

    public GroupRoster(TormebexApi api, DirectoryWindow directory, Account self,
                       string id, CancellationToken token,
                       Action<string> setTitle, Action closeTab, Action<string> showProfile)
    {
        this.api = api; this.directory = directory; this.self = self; this.id = id;
        this.token = token; this.setTitle = setTitle; this.closeTab = closeTab;
        this.showProfile = showProfile;
        AutomationProperties.SetName(this, "Участники группы");
        BorderBrush = Ui.Edge; BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(4); Background = Ui.Brush("#f5edf9");
        Padding = new Thickness(3);
        groupMenu = DeskChrome.Key("▾");
        AutomationProperties.SetName(groupMenu, "Меню группы");
        ToolTip.SetTip(groupMenu, "Меню группы");
        groupMenu.Width = groupMenu.MinWidth = 18; groupMenu.Height = groupMenu.MinHeight = 19; groupMenu.Padding = new Thickness(0);
        groupMenu.Click += (_, _) => OpenManagement();
        heading.Margin = new Thickness(2, 0); heading.VerticalAlignment = VerticalAlignment.Center;
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Height = 22 };
        Ui.Add(header, heading, 0, 0); Ui.Add(header, groupMenu, 0, 1);
        // Right-clicking the header opens the same menu as the arrow button.
        header.ContextRequested += (_, e) => { e.Handled = true; OpenManagement(); };
        var scroll = new ScrollViewer { Content = rows,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        feedback.TextWrapping = TextWrapping.Wrap; feedback.Margin = new Thickness(2, 1);
        feedback.IsVisible = false;
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 2 };
        Ui.Add(layout, header, 0, 0);
        Ui.Add(layout, Ui.Well(scroll, Ui.Paper, 1), 1, 0);
        Ui.Add(layout, feedback, 2, 0);
        Child = layout;
    }

    /// <summary>
    /// Empty until the first read succeeds, and again after a NotFound reply.
    /// </summary>
    public IReadOnlyList<Account> Members => group?.Members ?? [];
    private bool IsOwner => group?.OwnerId == self.Id;

    public async Task Refresh(bool force = false)
    {
        if (token.IsCancellationRequested) return;
        // Overlapping calls never start a second read; a forced one is remembered in queued, and a
        // later unforced call cannot clear it.
        if (reading) { queued |= force; return; }
        // Unforced calls skip the read within 20000 ms of the last one, so a call after 15 s
        // returns at once and one after 25 s reads; the first load always reads because group is
        // null.
        if (!force && group != null && Environment.TickCount64 - latestRead < 20000) return;
        reading = true;
        try
        {
            do
            {
                queued = false;
                var latest = await api.ReadGroup(id, token);
                if (token.IsCancellationRequested) return; latestRead = Environment.TickCount64;
                var previous = group; group = latest; SetFeedback("");
                // Rebuilding only on a real change keeps the existing rows and their menus in
                // place across repeated refreshes; the sequences are compared in order.
                if (previous == null || previous.OwnerId != latest.OwnerId ||
                    !previous.Members.SequenceEqual(latest.Members) ||
                    !previous.Invited.SequenceEqual(latest.Invited)) RenderMembers();
                // On the first read previous is null, so the title is always pushed once.
                if (previous?.Title != latest.Title) setTitle(latest.Title);
            } while (queued && !token.IsCancellationRequested);
        }
        catch (Exception error) when (DirectoryWindow.CallFailure(error))
        {
            if (token.IsCancellationRequested) return;
            // NotFound drops the loaded group and empties the list; other failures keep the last
            // list and only show the message.
            if (error is ApiError api && api.Status == HttpStatusCode.NotFound)
            { group = null; RenderMembers(); }
            SetFeedback(Ui.Error(error));
        }
        finally { reading = false; }
    }

    public void UpdatePresence()
    {
        foreach (var row in statuses)
        {
            var status = directory.ContactState(row.Person);
            row.Label.Text = status;
            row.Icon.Source = directory.ContactIcon(row.Person);
            // The tooltip goes on the label's parent grid, so hovering the icon shows it too.
            ToolTip.SetTip(row.Label.Parent as Control ?? row.Label, status);
        }
    }

    private void RenderMembers()
    {
        rows.Children.Clear(); statuses.Clear();
        heading.Text = group == null ? "Участники" : $"Участники ({group.Members.Length})";
        if (group == null) return;
        // Sorting by a descending bool puts the owner first; OrderByDescending is stable, so the
        // others keep the server's order.
        foreach (var person in group.Members.OrderByDescending(person => person.Id == group.OwnerId))
            rows.Children.Add(MemberRow(person, false));
        // Pending invitations are listed only for the owner.
        if (IsOwner && group.Invited.Length != 0)
        {
            var separator = Ui.PixelText("Приглашены", 10, true);
            separator.Margin = new Thickness(3, 4, 2, 2);
            rows.Children.Add(separator);
            foreach (var person in group.Invited) rows.Children.Add(MemberRow(person, true));
        }
        UpdatePresence();
    }

    private Control MemberRow(Account person, bool pending)
    {
        var name = directory.DisplayName(person);
        // A blank display name falls back to the handle with an @ prefix.
        if (string.IsNullOrWhiteSpace(name)) name = "@" + person.Handle;
        var labelText = person.Id == self.Id ? name + " (вы)" : name;
        var title = Ui.PixelText(labelText, 11, true);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(title);
        // group is non-null here because MemberRow is reached only from RenderMembers after its
        // null check.
        if (person.Id == group!.OwnerId) text.Children.Add(Ui.PixelText("Владелец", 10, false, Ui.Link));
        if (pending)
            text.Children.Add(Ui.PixelText("Ожидает ответа", 10, false, Ui.Muted));
        else
        {
            var status = Ui.PixelText("", 10, false, Ui.Muted);
            status.TextTrimming = TextTrimming.CharacterEllipsis; status.TextWrapping = TextWrapping.Wrap;
            status.MaxLines = 2; status.VerticalAlignment = VerticalAlignment.Center;
            var presence = new Image { Width = 12, Height = 12, Stretch = Stretch.Uniform };
            var summary = new Grid { ColumnDefinitions = new ColumnDefinitions("12,*"), ColumnSpacing = 2 };
            Ui.Add(summary, presence, 0, 0); Ui.Add(summary, status, 0, 1);
            text.Children.Add(summary);
            statuses.Add((person, status, presence));
        }
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("28,*"), ColumnSpacing = 3 };
        Ui.Add(body, directory.Avatar(person, 28), 0, 0); Ui.Add(body, text, 0, 1);
        var row = new Border { Child = body, Background = Ui.Paper, Padding = new Thickness(2), MinHeight = 36, Focusable = true, ClipToBounds = true };
        AutomationProperties.SetName(row, (pending ? "Приглашён " : "Участник ") + name);
        ToolTip.SetTip(row, labelText + "\n@" + person.Handle);
        row.PointerEntered += (_, _) => row.Background = Ui.Brush("#eee3f4");
        row.PointerExited += (_, _) => row.Background = Ui.Paper;
        row.DoubleTapped += (_, _) => showProfile(person.Handle);
        // Every row offers the profile; messaging needs an accepted member other than yourself,
        // and the owner's revoke, remove and transfer items never appear on the owner's own row.
        var actions = new List<Control> { RosterIcons.MenuItem("Анкета", "profile", () => showProfile(person.Handle)) };
        if (!pending && person.Id != self.Id)
            actions.Add(DeskMenu.Item("Написать сообщение", "pen", () => directory.OpenContact(person, null)));
        if (IsOwner && person.Id != self.Id)
        {
            actions.Add(new Separator());
            // The second argument carries the new title for rename, the third a handle and the
            // fourth an id; unused slots are empty strings.
            if (pending)
                actions.Add(RosterIcons.MenuItem("Отозвать приглашение…", "exit", () =>
                    ConfirmChange(new("revoke", "", person.Handle, person.Id),
                        "Отозвать приглашение?", "@" + person.Handle + " больше не увидит это приглашение.")));
            else
            {
                actions.Add(RosterIcons.MenuItem("Исключить из группы…", "exit", () =>
                    ConfirmChange(new("remove", "", person.Handle, person.Id),
                        "Исключить из группы?", "Участник @" + person.Handle + " потеряет доступ к этой группе.")));
                actions.Add(RosterIcons.MenuItem("Передать права владельца…", "new-group", () =>
                    ConfirmChange(new("transfer", "", person.Handle, person.Id),
                        "Передать права владельца?", "@" + person.Handle + " станет владельцем группы. Вы останетесь участником.")));
            }
        }
        row.ContextMenu = DeskMenu.Create(row, PlacementMode.Pointer, actions.ToArray());
        return row;
    }

    public void OpenManagement()
    {
        // Ignored while a change is in flight, before the first successful read or after
        // cancellation; the owner gets invite and rename, anyone else only leave.
        if (changing || group == null || token.IsCancellationRequested) return;
        if (IsOwner)
            DeskMenu.Show(groupMenu, RosterIcons.MenuItem("Пригласить участника…", "add-contact", () => AskForInvite()),
                RosterIcons.MenuItem("Переименовать группу…", "edit-profile-default", () => AskForTitle()));
        else DeskMenu.Show(groupMenu, RosterIcons.MenuItem("Покинуть группу…", "exit", () =>
            ConfirmChange(new("leave", "", "", ""), "Покинуть группу?", "Вы выйдете из группы «" + group.Title + "».")));
    }

    private async Task AskForInvite()
    {
        // State is checked again because ownership or a pending change may differ by the time the
        // menu item is clicked; a window is needed to own the modal prompt.
        if (!IsOwner || changing || TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window owner) return;
        var input = Ui.Input("@логин участника"); input.MaxLength = 40;
        // The handle is trimmed and stripped of leading @ signs, so " @name " becomes "name"; an
        // empty result or a canceled prompt sends nothing.
        if (await ChatPane.Prompt("Пригласить участника", input, "Пригласить").ShowDialog<bool>(owner) &&
            input.Text?.Trim().TrimStart('@') is { Length: > 0 } handle)
            await Change(new("invite", "", handle, ""));
    }

    private async Task AskForTitle()
    {
        if (!IsOwner || changing || TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window owner) return;
        var input = Ui.Input("Название группы"); input.Text = group.Title; input.MaxLength = 160;
        // No request goes out for a blank title or one equal to the current title.
        if (await ChatPane.Prompt("Название группы", input, "Сохранить").ShowDialog<bool>(owner) &&
            input.Text?.Trim() is { Length: > 0 } title && title != group?.Title)
            await Change(new("rename", title, "", ""));
    }

    private async Task ConfirmChange(ChatGroupAction action, string title, string description)
    {
        // Shared confirmation step for revoke, remove, transfer and leave; the action runs only if
        // the prompt returns true.
        if (changing || TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window owner) return;
        var text = Ui.Text(description); text.TextWrapping = TextWrapping.Wrap;
        if (await ChatPane.Prompt(title, text, "Подтвердить").ShowDialog<bool>(owner))
            await Change(action);
    }

    private async Task Change(ChatGroupAction action)
    {
        // changing stops the menus and prompts from starting another change until this one ends,
        // even if it fails.
        changing = true;
        try
        {
            // Failures other than cancellation appear in a modal error dialog owned by this
            // control's window, or by the directory window when the control is not attached.
            var reply = await api.ChangeGroup(id, action, token);
            if (token.IsCancellationRequested) return;
            // A reply carrying group details replaces the loaded group, rebuilds the rows and
            // updates the title; a reply without details closes the tab through closeTab.
            if (reply.Detail != null)
            {
                group = reply.Detail; RenderMembers(); setTitle(reply.Detail.Title);
            }
            else closeTab();
        }
        catch (Exception error) when (DirectoryWindow.CallFailure(error))
        { if (!token.IsCancellationRequested) await ErrorDialog.Show(TopLevel.GetTopLevel(this) as Avalonia.Controls.Window ?? directory, "Не удалось обновить группу", Ui.Error(error)); }
        finally { changing = false; }
    }

    /// <summary>
    /// An empty text hides the feedback line so it takes no space.
    /// </summary>
    private void SetFeedback(string text)
    { feedback.Text = text; feedback.IsVisible = text.Length > 0; }
}
