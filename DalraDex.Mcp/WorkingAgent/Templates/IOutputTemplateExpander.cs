/*
 * Expands an output template string against a template context into a string.
 */
namespace DalraDex.Mcp.WorkingAgent.Templates;

public interface IOutputTemplateExpander
{
    string Expand(string outputTemplate, TemplateContext context);
}
