/*
 * Four lowercase, hyphenated client-kind string constants; changing a value changes the string
 * every reference to the constant carries.
 */
namespace DalraDex.Mcp.Hosting;

public static class ClientKind
{
    public const string LocalUser = "local-user";
    public const string AgentSession = "agent-session";
    public const string PluginRuntime = "plugin-runtime";
    public const string AiOneShot = "ai-oneshot";
}
