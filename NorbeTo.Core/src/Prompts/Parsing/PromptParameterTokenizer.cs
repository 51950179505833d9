/*
 * Splits a prompt into tokens at each [# parameter tag or [* directive tag, scanning left to right
 * with a cursor that always moves past the previous token. A [* tag with balanced brackets becomes
 * a standalone directive token; a [# tag becomes a keyed token, optionally with one nested [*...]
 * directive; anything else becomes an empty-key token covering a recovered malformed span. Text
 * between tags yields no token; callers read it through each token's start index and length.
 */
namespace NorbeTo.Core.Prompts.Parsing;

internal static class PromptParameterTokenizer
{
    public static IEnumerable<PromptParameterToken> Enumerate(string prompt)
    {
        if (string.IsNullOrEmpty(prompt))
        {
            yield break;
        }

        var cursor = 0;
        while (cursor < prompt.Length)
        {
            var tagStart = FindNextStart(prompt, cursor);
            if (tagStart < 0)
            {
                yield break;
            }

            if (prompt[tagStart + 1] == '*' && TryReadDirective(prompt, tagStart, out var directiveEnd))
            {
                yield return new PromptParameterToken(
                    string.Empty,
                    prompt[(tagStart + 2)..(directiveEnd - 1)].Trim(),
                    tagStart,
                    directiveEnd - tagStart,
                    true);
                cursor = directiveEnd;
                continue;
            }

            if (prompt[tagStart + 1] == '#' &&
                TryReadParameter(prompt, tagStart, out var token))
            {
                yield return token!;
                cursor = tagStart + token!.Length;
                continue;
            }

            // Recovery always ends at least two characters past tagStart, so the loop cannot stall
            // on a malformed tag.
            var recoveryEnd = RecoverMalformedEnd(prompt, tagStart);
            yield return new PromptParameterToken(string.Empty, null, tagStart, recoveryEnd - tagStart, false);
            cursor = recoveryEnd;
        }
    }

    private static int FindNextStart(string prompt, int start)
    {
        var parameterStart = prompt.IndexOf("[#", start, StringComparison.Ordinal);
        var directiveStart = prompt.IndexOf("[*", start, StringComparison.Ordinal);
        if (parameterStart < 0)
        {
            return directiveStart;
        }

        return directiveStart < 0
            ? parameterStart
            : Math.Min(parameterStart, directiveStart);
    }

    private static bool TryReadParameter(string prompt, int start, out PromptParameterToken? token)
    {
        token = null;
        // Scans the key up to the first bracket; running off the end means the tag never closes
        // and is left to recovery.
        var cursor = start + 2;
        while (cursor < prompt.Length && prompt[cursor] is not ('[' or ']'))
        {
            cursor++;
        }

        if (cursor >= prompt.Length)
        {
            return false;
        }

        var key = prompt[(start + 2)..cursor].Trim();
        if (prompt[cursor] == ']')
        {
            token = new PromptParameterToken(key, null, start, cursor + 1 - start, false);
            return true;
        }

        // E.g. '[#Size[*list(S,M)]]' gives key 'Size' and directive 'list(S,M)'; any other '['
        // after the key makes the tag malformed.
        if (cursor + 1 >= prompt.Length ||
            prompt[cursor + 1] != '*' ||
            !TryReadDirective(prompt, cursor, out var directiveEnd))
        {
            return false;
        }

        // When the directive closes but the outer ']' is missing, as in '[#Size[*list(S)] tail',
        // the span through the directive is returned with an empty key, which no parameter parser
        // accepts.
        if (directiveEnd >= prompt.Length || prompt[directiveEnd] != ']')
        {
            token = new PromptParameterToken(string.Empty, null, start, directiveEnd - start, false);
            return true;
        }

        token = new PromptParameterToken(
            key,
            prompt[(cursor + 2)..(directiveEnd - 1)].Trim(),
            start,
            directiveEnd + 1 - start,
            false);
        return true;
    }

    private static bool TryReadDirective(string prompt, int start, out int end)
    {
        end = -1;
        // When the first non-space character after the first '(' past the opener is a quote, '['
        // or '{', the arguments are read as JSON-like and quoted text with backslash escapes is
        // skipped, so a ']' inside a string does not close the tag.
        var body = prompt.AsSpan(start + 2).TrimStart();
        var parenthesis = body.IndexOf('(');
        var arguments = parenthesis < 0
            ? ReadOnlySpan<char>.Empty
            : body[(parenthesis + 1)..].TrimStart();
        var supportsDirectiveOpener = !arguments.IsEmpty &&
            arguments[0] is '"' or '[' or '{';
        // depth counts the opener itself; plain brackets nest, and end lands just past the ']'
        // that brings depth to zero.
        var depth = 1;
        var inString = false;
        var escaped = false;

        for (var cursor = start + 2; cursor < prompt.Length; cursor++)
        {
            var character = prompt[cursor];
            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (character == '\\')
                {
                    escaped = true;
                }
                else if (character == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (supportsDirectiveOpener && character == '"')
            {
                inString = true;
                continue;
            }

            if (character == '[')
            {
                // Meeting another tag opener means this tag is unclosed, so reading fails instead
                // of swallowing the following tag.
                if (cursor + 1 < prompt.Length && prompt[cursor + 1] is '#' or '*')
                {
                    return false;
                }

                depth++;
                continue;
            }

            if (character != ']')
            {
                continue;
            }

            depth--;
            if (depth == 0)
            {
                end = cursor + 1;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The malformed span ends at the next tag opener or past the closing ']]' of a [# tag or ']'
    /// of a [* tag, whichever comes first; with neither, it ends at the next line break or the end
    /// of the prompt.
    /// </summary>
    private static int RecoverMalformedEnd(string prompt, int start)
    {
        var nextStart = FindNextStart(prompt, start + 2);
        // A [* right after the key with no bracket between belongs to this broken tag, so the
        // search moves on; e.g. in '[#Size[*list(S more [#Color]' the span stops at '[#Color',
        // which is then read normally.
        if (prompt[start + 1] == '#' && nextStart >= 0 && prompt[nextStart + 1] == '*' &&
            prompt.AsSpan(start + 2, nextStart - start - 2).IndexOfAny('[', ']') < 0)
        {
            nextStart = FindNextStart(prompt, nextStart + 2);
        }

        var closing = prompt.IndexOf(prompt[start + 1] == '#' ? "]]" : "]", start + 2, StringComparison.Ordinal);
        var closingEnd = closing < 0
            ? prompt.Length
            : closing + (prompt[start + 1] == '#' ? 2 : 1);
        if (nextStart >= 0 && nextStart < closingEnd)
        {
            return nextStart;
        }

        if (closing >= 0)
        {
            return closingEnd;
        }

        var lineBreak = prompt.IndexOfAny(new[] { '\r', '\n' }, start + 2);
        return lineBreak < 0 ? prompt.Length : lineBreak;
    }
}
