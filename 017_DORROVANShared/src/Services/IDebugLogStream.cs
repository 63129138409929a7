namespace DORROVAN.Shared.Services;

/// <summary>
/// One diagnostic channel's sink, registered with an <see cref="IDebugLogRouter"/> under its
/// stream name. The host implements it.
/// </summary>
public interface IDebugLogStream
{
}
