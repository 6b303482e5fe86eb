/*
 * Drives a dialog that makes a user replace their password before going on. It takes the user id,
 * name and current password from a context record, then on the change command checks that the new
 * password matches its confirmation and passes the password policy before asking the user service
 * to make the change. On success it sets Succeeded and closes the window handed to the command.
 * Any failure shows a localized text in Error instead.
 */
using ReactiveUI;
using System;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Controls;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Apps.Views.Authorization;
using CytaVex.Users;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.ViewModels.Authorization;

public sealed record ForcedPasswordChangeContext(long UserId, string UserName, string CurrentPassword);

public class ForcedPasswordChangeViewModel : ViewModelBase
{
	private readonly IUserAppService _users;

	public long UserId { get; }

	public string UserName { get; }

	private string CurrentPassword { get; }

	[Reactive]
	public string NewPassword { get; set; }

	[Reactive]
	public string ConfirmPassword { get; set; }

	[Reactive]
	public string Error { get; set; }

	/// <summary>
	/// Computed from Error and not reactive itself, so each place that sets Error raises its change
	/// by hand.
	/// </summary>
	public bool HasError => !string.IsNullOrEmpty(Error);

	public bool Succeeded { get; private set; }

	public ReactiveCommand<Window, Unit> ChangeCommand { get; }

	public ForcedPasswordChangeViewModel(IUserAppService users, ForcedPasswordChangeContext context)
	{
		NewPassword = string.Empty;
		ConfirmPassword = string.Empty;
		Error = string.Empty;
		_users = users;
		UserId = context.UserId;
		UserName = context.UserName;
		CurrentPassword = context.CurrentPassword;
		ChangeCommand = ReactiveCommand.CreateFromTask<Window>(ChangeAsync);
	}

	private async Task ChangeAsync(Window dialog)
	{
		Error = string.Empty;
		this.RaisePropertyChanged("HasError");

		if (NewPassword != ConfirmPassword)
		{
			Fail("PasswordsDoNotMatch");
			return;
		}

		// The policy also receives the user name, so its verdict can depend on it as well as on
		// the password.
		PasswordVerdict verdict = PasswordPolicy.Check(NewPassword, UserName, false);
		if (verdict != PasswordVerdict.Ok)
		{
			Fail(PasswordPolicy.MessageKey(verdict));
			return;
		}

		try
		{
			await _users.ChangePasswordOnFirstUseAsync(UserId, CurrentPassword, NewPassword);

			// Set before Close so that code reading Succeeded once the dialog has closed sees
			// true.
			Succeeded = true;
			dialog.Close();
		}
		catch (Exception ex)
		{
			AppLog.Error(ex, "First-use password change for {User}", UserName);
			// The exception's message goes through Fail, so it is looked up in the localizer like
			// the other keys.
			Fail(ex.Message);
		}
	}

	private void Fail(string key)
	{
		Error = LanguageLocalizer.Instance[key];
		this.RaisePropertyChanged("HasError");
	}
}
