/*
 * Holds plain state for a chat panel. AIChatVM carries the message list and the panel flags. The
 * AIChatMessageVM factories build user, streaming assistant and tool-call entries with fixed
 * lowercase role strings.
 */
using System.Collections.Generic;

using DORROVAN.Shared.Localization;

namespace DORROVAN.Shared.ViewModels;

using lanrovel.shared.BGUI;

public class AIChatVM
{
	public List<AIChatMessageVM> Messages { get; } = new();
	public string StatusText { get; set; } = "";
	public bool SendEnabled { get; set; } = true;
	public bool PauseResumeVisible { get; set; }
	public string? WindowTitle { get; set; }
    public AIChatContextWarningVM? ContextWarning { get; set; }
}

public class AIChatMessageVM
{
	public string Role { get; set; }
	public string Text { get; set; }
	public bool IsStreaming { get; set; }
	public string? ToolName { get; set; }
	public string? ToolResult { get; set; }
	public string? CallId { get; set; }

	public static AIChatMessageVM User(string text) =>
		new() { Role = "user", Text = text };

	/// <summary>
	/// The message starts with empty text and IsStreaming set to true. Other code appends to Text
	/// and clears the flag when it is done.
	/// </summary>
	public static AIChatMessageVM AssistantStreaming() =>
		new() { Role = "assistant", Text = "", IsStreaming = true };

	/// <summary>
	/// The arguments JSON is stored in Text. ToolResult stays null from this factory.
	/// </summary>
	public static AIChatMessageVM ToolCall(string callId, string toolName, string argsJson) =>
		new() { Role = "tool", CallId = callId, ToolName = toolName, Text = argsJson };
}

public class AIChatContextWarningVM
{
    public ContextWarningSeverity Severity { get; set; }
    public string Message { get; set; }
}
