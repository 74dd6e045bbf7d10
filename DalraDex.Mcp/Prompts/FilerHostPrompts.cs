/*
 * Builds two MCP prompt templates as plain strings. One is a question-answering prompt that wraps
 * retrieved context and an optional list of source files. The other is a summary prompt whose
 * instruction line depends on a chosen style. Both methods only interpolate their arguments into
 * raw string literals, so argument text lands in the prompt exactly as given.
 */
using System.ComponentModel;

using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Prompts;

/// <summary>
/// Expert prompts for the host-side analysis surfaces.
/// </summary>
[McpServerPromptType]
public static class FilerHostPrompts
{
    [McpServerPrompt]
    [Description("Generate a RAG prompt for answering questions using retrieved context from memorized files.")]
    public static string FileAnswer(
        [Description("The user's question to answer")] string question,
        [Description("The retrieved context from knowledge base search")] string context,
        [Description("The file name(s) the context was retrieved from")] string? sourceFiles = null)
    {
        // Null, empty or whitespace-only sourceFiles gives an empty section, leaving just a blank
        // line in the template; otherwise the two leading newlines set the Source Files heading
        // apart from the intro text.
        var sourcesSection = string.IsNullOrWhiteSpace(sourceFiles)
            ? ""
            : $"\n\n## Source Files\n{sourceFiles}";

        // The raw literal drops the indentation that matches its closing quotes, and the final
        // Answer heading is left open for the model to continue.
        return $"""
            You are a helpful file assistant. Answer the question based ONLY on the provided context from memorized files.
            If the context doesn't contain enough information, say so clearly.
            {sourcesSection}

            ## Context
            {context}

            ## Question
            {question}

            ## Instructions
            - Base your answer ONLY on the provided context
            - Reference specific files when relevant
            - Be concise but thorough

            ## Answer
            """;
    }

    [McpServerPrompt]
    [Description("Generate a prompt for summarizing the content of a memorized file.")]
    public static string FileSummary(
        [Description("The file content to summarize")] string content,
        [Description("The file name")] string fileName,
        [Description("Summary style: 'brief', 'detailed', or 'bullet'")] string style = "detailed")
    {
        // Matching ignores case, so "Bullet" picks the bullet instruction; any other value,
        // "detailed" included, falls to the comprehensive default.
        var styleInstruction = style.ToLowerInvariant() switch
        {
            "brief" => "Create a very concise summary in 1-2 sentences.",
            "bullet" => "Create a bullet-point summary highlighting key points.",
            _ => "Create a comprehensive summary covering all main points."
        };

        // The file name is quoted inside the task line, while the content sits under its own
        // heading just before the open Summary heading.
        return $"""
            ## Task
            Summarize the content of '{fileName}'.

            ## Instructions
            - {styleInstruction}
            - Preserve key facts and important details

            ## Content
            {content}

            ## Summary
            """;
    }
}
