namespace lanrovel.shared.BGUI;

/// <summary>Fired when an AI response starts.</summary>
public delegate void ResponseStartedHandler();

/// <summary>Fired when the AI model emits a tool call. The arguments string is the raw JSON the AI
/// produced.</summary>
public delegate void ResponseToolCallHandler(string toolName, string callId, string argumentsJson);

/// <summary>Fired when a tool returns a result. Paired with the matching
/// <see cref="ResponseToolCallHandler"/> invocation by <paramref name="callId"/>.</summary>
public delegate void ResponseToolResultHandler(string callId, string resultJson);

/// <summary>Fired with the token usage of a completed AI response and the model that handled it.</summary>
public delegate void ResponseUsageHandler(AiTokenUsage usage, string model);
