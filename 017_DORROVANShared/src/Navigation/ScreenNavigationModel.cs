using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Navigation;

/// <summary>
/// Observable navigation model that tracks current screen and logout flag.
/// Raises <see cref="OnCurrentScreenChanged"/> whenever <see cref="CurrentScreenName"/> changes.
/// </summary>
public class ScreenNavigationModel
{
	private string _currentScreenName;
	private bool _logoutInProgress = false;

	public event Action<string, string>? OnCurrentScreenChanged;
	public event Action<bool>? OnLogoutInProgressChanged;

	public string CurrentScreenName
	{
		get => _currentScreenName;
		set
		{
			// Assigning the same value raises no event, which avoids duplicate notifications.
			if (_currentScreenName == value)
				return;

			string previous = _currentScreenName;
			_currentScreenName = value;
			OnCurrentScreenChanged?.Invoke(previous, value);
		}
	}

	public bool LogoutInProgress
	{
		get => _logoutInProgress;
		set
		{
			if (_logoutInProgress == value)
				return;

			_logoutInProgress = value;
			OnLogoutInProgressChanged?.Invoke(value);
		}
	}

	public HashSet<string> RegisteredScreens { get; } = new();
}
