/*
 * Gates screen changes against a registry in the shared ScreenNavigationModel and a private
 * per-source permit map, then hands approved targets to the platform callback. The expected order
 * is RegisterScreens, then ConfigureTransitions, which checks rules against the registry, then
 * SetInitialScreen. The platform reports a finished swap through NotifyTransitionCompleted, which
 * updates the model's current screen and raises OnScreenChanged. TransitionToScreen itself never
 * changes the current screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORROVAN.Shared.Logging;

namespace DORROVAN.Shared.Navigation;

/// <summary>
/// Generic navigation state manager for transition rules and allowed-target queries.
/// Delegates the actual screen swap to the platform transition callback via
/// <see cref="TransitionToScreen"/>, and uses <see cref="ScreenNavigationModel"/> for observable state.
/// </summary>
public class ScreenNavigationController : IScreenNavigator, IDisposable
{
	private readonly ScreenNavigationModel _model;

	// Runtime-mutable whitelist used to enforce per-screen transition rules.
	private readonly Dictionary<string, HashSet<string>> _permits = new();

	// When true, CanTransitionToScreen returns true for every target and
	// _permits is not consulted.
	private bool _allowAllTransitions;

	private readonly Func<string, bool> _platformTransitionCallback;

	private bool _disposed;

	public ScreenNavigationController(ScreenNavigationModel model, Func<string, bool> platformTransitionCallback)
	{
		_model = model ?? throw new ArgumentNullException(nameof(model));

		_platformTransitionCallback = platformTransitionCallback ?? throw new ArgumentNullException(nameof(platformTransitionCallback));
	}

	public string CurrentScreenName => _model.CurrentScreenName ?? string.Empty;

	public bool IsLogoutInProgress => _model.LogoutInProgress;

	public event Action<string, string>? OnScreenChanged;

	public bool TransitionToScreen(string screenName)
	{
		// Resolving first lets the deprecated Workshop name pass the registry and permit checks as
		// GamesLibrary.
		screenName = ScreenNames.Resolve(screenName);

		if (string.IsNullOrEmpty(screenName))
		{
			DLogger.LogError(this, "Cannot transition to screen with null or empty name.");
			return false;
		}

		if (!_model.RegisteredScreens.Contains(screenName))
		{
			DLogger.LogError(this, $"Screen '{screenName}' not found in registered screens.");
			return false;
		}

		if (!CanTransitionToScreen(screenName))
		{
			DLogger.LogWarning(this, $"Transition from '{_model.CurrentScreenName}' to '{screenName}' is not allowed.");
			return false;
		}

		// Returns the callback's verdict; the current screen stays unchanged until the platform
		// calls NotifyTransitionCompleted.
		return _platformTransitionCallback(screenName);
	}

	/// <summary>
	/// Completes synchronously: the whole transition runs on the calling thread before the task is
	/// returned.
	/// </summary>
	public Task<bool> TransitionToScreenAsync(string screenName) => Task.FromResult(TransitionToScreen(screenName));

	public bool CanTransitionToScreen(string targetScreenName)
	{
		if (_allowAllTransitions) return true;

		string from = _model.CurrentScreenName;
		// Before any initial screen is set, every target is allowed.
		if (string.IsNullOrEmpty(from))
			return true;

		// A source with no permit entry allows nothing, e.g. from Profile with no rule naming it,
		// every target returns false.
		return _permits.TryGetValue(from, out var allowed) && allowed.Contains(targetScreenName);
	}

	public List<string> GetAllowedTransitions()
	{
		if (_allowAllTransitions)
		{
			// In allow-all mode the list is every registered screen except the current one.
			return _model.RegisteredScreens
				.Where(s => s != _model.CurrentScreenName)
				.ToList();
		}

		string from = _model.CurrentScreenName;
		if (!string.IsNullOrEmpty(from) && _permits.TryGetValue(from, out var allowed))
			return allowed.ToList();

		// Returns an empty list when no current screen is set, even though CanTransitionToScreen
		// allows every target in that state.
		return new List<string>();
	}

	public void SetLogoutInProgress(bool inProgress) => _model.LogoutInProgress = inProgress;

	/// <summary>
	/// Makes the sub-screen the new current screen and passes the old current screen as the
	/// previous name.
	/// </summary>
	public void NotifySubScreenChanged(string screenName)
		=> NotifyTransitionCompleted(CurrentScreenName, screenName);

	public void RegisterScreens(IEnumerable<string> screenNames)
	{
		// Replaces rather than merges the registry; permits already built are not pruned, so
		// reconfigure after re-registering to check rules against the new set.
		_model.RegisteredScreens.Clear();

		foreach (string screenName in screenNames)
		{
			if (!string.IsNullOrEmpty(screenName))
				_model.RegisteredScreens.Add(screenName);
		}
	}

	public void ConfigureTransitions(IEnumerable<ScreenTransitionRule>? rules, bool allowAllTransitions)
	{
		// Starts from an empty permit map so permits from an earlier call, runtime ones included,
		// do not survive.
		_permits.Clear();
		_allowAllTransitions = allowAllTransitions;

		if (allowAllTransitions)
		{
			ConfigureAllToAll();
			return;
		}

		// A null or empty rule list means no transition config was supplied.
		// Fail open: allow every transition.
		if (rules == null)
		{
			ConfigureAllToAll();
			return;
		}

		var ruleList = rules.ToList();
		if (ruleList.Count == 0)
		{
			ConfigureAllToAll();
			return;
		}

		// Disabled or sourceless rules are skipped, unregistered sources are logged and skipped,
		// and empty or unregistered targets are dropped silently; several rules for one source
		// merge into one set.
		foreach (var rule in ruleList)
		{
			if (!rule.IsEnabled || string.IsNullOrEmpty(rule.FromScreen))
				continue;

			if (!_model.RegisteredScreens.Contains(rule.FromScreen))
			{
				DLogger.LogWarning(this, $"From screen '{rule.FromScreen}' not in registered screens.");
				continue;
			}

			if (!_permits.TryGetValue(rule.FromScreen, out var allowed))
			{
				allowed = new HashSet<string>();
				_permits[rule.FromScreen] = allowed;
			}

			foreach (string toScreen in rule.ToScreens)
			{
				if (string.IsNullOrEmpty(toScreen) || !_model.RegisteredScreens.Contains(toScreen))
					continue;

				allowed.Add(toScreen);
			}
		}

		// Runs after the rules so the DeckComposer and CardEditor-Cards links to GameComponents
		// exist even when no rule names them, provided both ends are registered.
		EnsureDefaultUpNavigation();
	}

	public void SetInitialScreen(string screenName) => _model.CurrentScreenName = screenName;

	public void NotifyTransitionCompleted(string previousScreenName, string newScreenName)
	{
		// The model raises its own OnCurrentScreenChanged only when the name differs, but
		// OnScreenChanged below fires on every call, repeats included.
		_model.CurrentScreenName = newScreenName;

		OnScreenChanged?.Invoke(previousScreenName, newScreenName);
	}

	// Runtime-only allowance: permits fromScreen -> toScreen without touching the model
	// or the originally configured rules.
	public void AddRuntimePermit(string fromScreen, string toScreen)
	{
		if (string.IsNullOrEmpty(fromScreen) || string.IsNullOrEmpty(toScreen))
			return;

		if (fromScreen == toScreen)
			return;
		// Has no effect in allow-all mode, where permits are never consulted; a later
		// ConfigureTransitions call also clears permits added here.
		if (_allowAllTransitions)
			return;

		if (!_permits.TryGetValue(fromScreen, out var allowed))
		{
			allowed = new HashSet<string>();
			_permits[fromScreen] = allowed;
		}

		if (allowed.Add(toScreen))
			DLogger.Log(this, $"Added runtime permit '{fromScreen}' -> '{toScreen}'");
	}

	private void ConfigureAllToAll()
	{
		// Clearing permits here drops any rule-based entries, so allow-all mode never keeps a
		// whitelist alongside it.
		_allowAllTransitions = true;
		_permits.Clear();
	}

	private void EnsureDefaultUpNavigation()
	{
		EnsurePermit(ScreenNames.DeckComposer, ScreenNames.GameComponents);
		EnsurePermit(ScreenNames.CardEditorCards, ScreenNames.GameComponents);
	}

	private void EnsurePermit(string from, string to)
	{
		// Skips when either end is unregistered, matching how ConfigureTransitions drops
		// unregistered rule screens.
		if (!_model.RegisteredScreens.Contains(from) || !_model.RegisteredScreens.Contains(to))
			return;

		if (!_permits.TryGetValue(from, out var allowed))
		{
			allowed = new HashSet<string>();
			_permits[from] = allowed;
		}

		allowed.Add(to);
	}

	public void Dispose()
	{
		// Only detaches OnScreenChanged subscribers; a second call does nothing, and the other
		// methods keep working after disposal.
		if (_disposed) return;
		_disposed = true;
		OnScreenChanged = null;
	}
}
