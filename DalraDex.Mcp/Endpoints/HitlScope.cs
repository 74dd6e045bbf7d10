/*
 * Static holder for one scope constant; Chat's value is the lowercase string chat.
 */
namespace DalraDex.Mcp.Endpoints;

public static class HitlScope
{
    public const string Chat = "chat";
}
