/*
 * Single-method sink that accepts a remote crash event and returns nothing.
 */
namespace DalraDex.Mcp.Errors;

public interface IRemoteCrashSink
{
    void Emit(RemoteCrashEvent evt);
}
