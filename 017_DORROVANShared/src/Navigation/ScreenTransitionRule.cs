/*
 * Describes one source screen and the targets it may move to; the navigation controller reads
 * FromScreen, ToScreens and IsEnabled when building its permits.
 */
using System;
using System.Collections.Generic;

namespace DORROVAN.Shared.Navigation;

public class ScreenTransitionRule
{
	public ScreenTransitionRule()
	{
	}

	public ScreenTransitionRule(string fromScreen, List<string> toScreens, string description = "")
	{
		FromScreen = fromScreen;
		// Copies the list, so later changes to the caller's list do not reach the rule.
		ToScreens = new List<string>(toScreens);
		Description = description;
		IsEnabled = true;
	}

	public string FromScreen { get; set; } = null!;
	public List<string> ToScreens { get; set; } = new();
	public bool IsEnabled { get; set; } = true;
	public string? Description { get; set; }

	/// <summary>
	/// A disabled rule allows no target.
	/// </summary>
	public bool AllowsTransitionTo(string targetScreen) => IsEnabled && ToScreens.Contains(targetScreen);
}
