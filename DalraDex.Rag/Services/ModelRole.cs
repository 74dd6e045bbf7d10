namespace DalraDex.Rag.Services;

/// <summary>
/// The capability a model is asked for; <see cref="LiveChatRouteResolver.Resolve(ModelRole)"/> picks the
/// role's own route when the settings hold one, otherwise the assistant's general route.
/// </summary>
public enum ModelRole
{
    Chat,
    Structured,
    Visual,
    Helper,
    Planner,
    Agent,
    Foundation,
    App,
}
