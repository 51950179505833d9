namespace NorbeTo.Core.Prompts.Parsing;

/// <summary>
/// A prompt template with its leading directives taken out: Content is the prompt to fill, and
/// MaxColumns the column count a "[*maxcolumns(n)]" directive asked for (null when none did).
/// </summary>
public sealed record PromptTemplateDefinition(string Content, int? MaxColumns);
