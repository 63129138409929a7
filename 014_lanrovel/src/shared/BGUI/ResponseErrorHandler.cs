/*
 * Declares a callback that receives a response error as a single message string.
 */
namespace lanrovel.shared.BGUI;

public delegate void ResponseErrorHandler(string message);
