/*
 * Replaces the window's content with a sign-in form and hands the sign-in steps to a LoginForm
 * that holds every control it needs. The window is reset to a fixed width with a height that
 * follows its content. A saved-session store exists only when SavedSignIn reports support and the
 * address parses as an absolute URI, and an earlier session is read from it only when restore is
 * true. Cancel and the detach handler together adjust the desktop shutdown mode around closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace BelvaRen;

sealed partial class DirectoryWindow
{
	void ShowLogin(string address, bool restore = false, string message = "")
	{
		inboxText = null;
		speaker = null;
		Title = "BelvaRen";
		Width = MinWidth = 318;
		MinHeight = 0;
		// A NaN height together with SizeToContent.Height lets the height track the form while the
		// width stays at 318.
		Height = double.NaN;
		SizeToContent = SizeToContent.Height;
		var handle = LoginSkin.Input("Логин");
		var password = LoginSkin.Input("Пароль");
		password.PasswordChar = '●';
		var code = LoginSkin.Input("Код");
		var passwordRow = LoginSkin.Row("Пароль", password);
		var codeRow = LoginSkin.Row("Код", code);
		// The code row, retry, confirm and reset start hidden; the form holds references to all of
		// them.
		codeRow.IsVisible = false;
		var remember = LoginSkin.Remember();
		var enter = RosterIcons.DialogAction("Войти", 84);
		var cancel = RosterIcons.DialogAction("Отмена", 84);
		cancel.IsCancel = true;
		cancel.Click += (_, _) =>
		{
			// The mode is set before Close; the detach handler below restores OnLastWindowClose
			// only while it is still OnMainWindowClose.
			if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
			Close();
		};
		var retry = RosterIcons.DialogAction("Повторить вход", 110);
		retry.IsVisible = false;
		retry.HorizontalAlignment = HorizontalAlignment.Center;
		var confirm = RosterIcons.DialogAction("Подтвердить", 91);
		var reset = RosterIcons.DialogAction("Сменить аккаунт", 114);
		reset.IsCancel = true;
		confirm.IsVisible = reset.IsVisible = false;
		var hint = Ui.PixelText("", 11, false, Ui.Link);
		hint.TextWrapping = TextWrapping.Wrap;
		hint.IsVisible = false;
		var availableStore = SavedSignIn.IsSupported && Uri.TryCreate(address.Trim(), UriKind.Absolute, out var storeRoot) ? new SavedSignIn(storeRoot, stateDir) : null;
		// The form holds the sign-in logic: the password step, the code step and the restore of a
		// saved session.
		var form = new LoginForm
		{
			window = this, hint = hint, disk = availableStore, previous = restore ? availableStore?.Read() : null,
			retry = retry, enter = enter, remember = remember, address = address, handle = handle, password = password,
			code = code, verify = confirm, reset = reset, passwordRow = passwordRow, cancel = cancel, codeRow = codeRow,
		};
		form.ShowHint(message);
		// Enter and confirm share Submit, so the form chooses the step from its own state.
		enter.Click += form.Submit;
		confirm.Click += form.Submit;
		retry.Click += form.RetryClicked;
		reset.Click += form.BackClicked;
		foreach (var field in new[] { handle, password, code }) field.KeyDown += form.KeyPressed;
		var buttons = Ui.Row(enter, confirm, cancel, reset);
		buttons.HorizontalAlignment = HorizontalAlignment.Center;
		buttons.Margin = new Avalonia.Thickness(0, 6, 0, 0);
		buttons.Spacing = 8;
		var panel = new StackPanel { Spacing = 6 };
		panel.Children.Add(LoginSkin.Row("Логин", handle));
		panel.Children.Add(passwordRow);
		panel.Children.Add(codeRow);
		panel.Children.Add(remember);
		panel.Children.Add(buttons);
		panel.Children.Add(retry);
		panel.Children.Add(hint);
		var access = LoginSkin.Layout(panel);
		access.DetachedFromVisualTree += (_, _) => { if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.ShutdownMode == ShutdownMode.OnMainWindowClose) desktop.ShutdownMode = ShutdownMode.OnLastWindowClose; };
		access.DetachedFromVisualTree += form.Detached;
		access.AttachedToVisualTree += form.Attached;
		Content = DeskChrome.Frame(this, access, "BelvaRen");
	}
}
