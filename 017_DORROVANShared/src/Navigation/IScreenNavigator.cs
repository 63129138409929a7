using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORROVAN.Shared.Navigation;

/// <summary>
/// Screen navigation as callers see it: the current screen, the transitions the rules allow,
/// and a request to move (the platform performs the swap).
/// </summary>
public interface IScreenNavigator
{
	string CurrentScreenName { get; }

	event Action<string, string>? OnScreenChanged;

	bool TransitionToScreen(string screenName);

	Task<bool> TransitionToScreenAsync(string screenName);

	bool CanTransitionToScreen(string targetScreenName);

	List<string> GetAllowedTransitions();
}
