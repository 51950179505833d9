namespace NorbeTo.Core.Prompts.Parsing;

/// <summary>
/// One bracketed tag of a prompt: a parameter "[#key]" or "[#key[*directive]]", a standalone
/// directive "[*directive]" (empty key), or a malformed tag (empty key, no directive) that the
/// parsers skip. StartIndex and Length cover the whole tag in the prompt.
/// </summary>
internal sealed record PromptParameterToken(
    string Key,
    string? Directive,
    int StartIndex,
    int Length,
    bool IsStandaloneDirective);
