using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LostikClient;
using System;

namespace BelvaRen;

sealed partial class DirectoryWindow
{
	void ShowLogin(string address, bool restore = false, string message = "")
	{
		// Resets the state left by a previous session so the login screen starts empty.
		inboxText = null;
		speaker = null;
		Title = "BelvaRen";
		Width = MinWidth = 318;
		MinHeight = 0;
		Height = double.NaN;
		// Fixed width, height follows the content so that rows shown or hidden later resize the
		// window.
		SizeToContent = SizeToContent.Height;
		var handle = LoginSkin.Input("Логин");
		var password = LoginSkin.Input("Пароль");
		password.PasswordChar = '●';
		var code = LoginSkin.Input("Код");
		var passwordRow = LoginSkin.Row("Пароль", password);
		var codeRow = LoginSkin.Row("Код", code);
		codeRow.IsVisible = false;
		var remember = LoginSkin.Remember();
		var enter = RosterIcons.DialogAction("Войти", 84);
		var cancel = RosterIcons.DialogAction("Отмена", 84);
		cancel.IsCancel = true;
		cancel.Click += (_, _) =>
		{
			// Closing this window must end the app; the handler on detach restores the normal mode
			// once the screen is replaced.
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
		LostikClient.AuthChallenge attempting = null;
		LostikClient.AuthChallenge challenge = null;
		bool keepSession = false;
		// Without a supported store or an absolute address, remembering is skipped silently and
		// every later write is a no-op.
		var availableStore = SavedSignIn.IsSupported && Uri.TryCreate(address.Trim(), UriKind.Absolute, out var storeRoot) ? new SavedSignIn(storeRoot, stateDir) : null;
		var previous = restore ? availableStore?.Read() : null;
		void source(string text)
		{
			hint.Text = text;
			hint.IsVisible = !string.IsNullOrEmpty(text);
		}
		void selectCode()
		{
			codeRow.IsVisible = true;
			confirm.IsVisible = reset.IsVisible = true;
			enter.IsVisible = false;
			code.Text = "";
			code.Focus();
		}
		void locked(string text)
		{
			password.Text = "";
			password.IsEnabled = false;
			remember.IsEnabled = false;
			confirm.IsVisible = false;
			reset.IsVisible = false;
			retry.IsVisible = true;
			enter.IsVisible = true;
			retry.Focus();
			source(text);
		}
		void retreatUncertain(Exception exception)
		{
			// Once a challenge exists, an uncertain error most likely means the mail went out, so
			// the screen offers a resend instead of locking.
			if (challenge is not null) { retry.IsVisible = true; source(DeliveryNotice.ConfirmSent("вашей почте")); }
			else locked(exception.Message);
		}
		// Guarded by the disabled controls: every path re-enables them except success, which
		// closes the window, so Enter or a click cannot start a second request while one is
		// pending.
		async void submit()
		{
			// A session that is already kept skips the network and starts the workspace directly,
			// but only once.
			if (keepSession && !startedServices)
			{
				StartWorkspace(api);
				Close();
				return;
			}
			bool verify = confirm.IsVisible;
			enter.IsEnabled = cancel.IsEnabled = retry.IsEnabled = confirm.IsEnabled = handle.IsEnabled = password.IsEnabled = remember.IsEnabled = false;
			source(verify ? "Подтверждаем" : challenge is not null ? "Отправляем письмо со ссылкой" : "Входим");
			try
			{
				LostikClient.AuthChallenge outcome;
				if (verify)
				{
					var result = await api.VerifyAsync(challenge, code.Text);
					// On the code path the session is kept only if the server's result asks for
					// it, not from the checkbox.
					if (result.Remember && availableStore is not null) availableStore.Write(api.RawSession);
					StartWorkspace(api);
					Close();
					return;
				}
				else
				{
					// A pending attempt or challenge is reused rather than logging in again, so a
					// second password submission is not sent after an uncertain answer.
					var login = attempting ?? challenge;
					if (login is null) login = await api.LoginAsync(handle.Text, password.Text);
					outcome = await api.CompleteAsync(login);
				}
				enter.IsEnabled = cancel.IsEnabled = retry.IsEnabled = confirm.IsEnabled = handle.IsEnabled = password.IsEnabled = remember.IsEnabled = true;
				if (outcome.LockedUntil is not null) locked("аккаунт заблокирован");
				else if (outcome.ConfirmationRequired) { challenge = outcome; attempting = null; selectCode(); source(DeliveryNotice.ConfirmSent("вашей почте")); }
				else if (!outcome.Authenticated) 
				{
					attempting = null;
					// The count is shown only from 1 to 4; zero, a missing value or a larger count
					// gives the plain message.
					source(outcome.AttemptsRemaining is > 0 and < 5 ? $"неверный логин или пароль · осталось {outcome.AttemptsRemaining}" : "неверный логин или пароль");
				}
				else
				{
					// The outcome is already known to need no confirmation here, so the session is
					// stored only when a store exists for this address.
					if (availableStore is not null && !outcome.ConfirmationRequired) availableStore.Write(api.RawSession);
					StartWorkspace(api);
					Close();
				}
			}
			catch (Exception exception)
			{
				// When the failure is uncertain the server may have acted, so every control stays
				// disabled and only the retry path is offered instead of a blind resubmit.
				enter.IsEnabled = cancel.IsEnabled = retry.IsEnabled = confirm.IsEnabled = handle.IsEnabled = password.IsEnabled = remember.IsEnabled = !LostikClient.ErrorClass.Uncertain(exception);
				if (LostikClient.ErrorClass.Uncertain(exception)) retreatUncertain(exception);
				else source($"ошибка: {LostikClient.LostikApi.FriendlyError(exception)}");
			}
		}
		source(message);
		enter.Click += (_, _) => submit();
		async System.Threading.Tasks.Task DeliverAsync()
		{
			if (challenge is not null) await LoginUi.DeliverChallengeAsync(challenge, () => api.ResendAsync(challenge, handle.Text, password.Text, remember.IsChecked == true, true), source);
			else await LoginUi.DeliverResumeAsync(null, (login, type) => api.ResendResumeAsync(login, type), source);
		}
		confirm.Click += (_, _) => submit();
		retry.Click += async (_, _) => await DeliverAsync();
		foreach (var field in new[] { handle, password, code }) field.KeyDown += (_, key) => { if (key.Key == Key.Enter) submit(); };
		// Clears the saved sign-in, stops the listener and drops the API before rebuilding this
		// screen without restoring.
		reset.Click += (_, _) =>
		{
			SavedSignIn.Clear(stateDir);
			nativeListener?.Stop(true);
			nativeListener = null;
			api = null;
			ShowLogin(address, false, "введите пароль");
		};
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
		access.AttachedToVisualTree += (_, _) => { var top = TopLevel.GetTopLevel(access); if (top?.StorageProvider is { } storage) DeskFilePicker.Bind(storage); handle.Focus(); };
		Content = DeskChrome.Frame(this, access, "BelvaRen");
	}
}
