/*
 * Decides whether a SQL text is one read-only query. A single pass blanks quoted text and
 * bracketed names to spaces, and it refuses at once on an unclosed quote or a comment. The
 * remaining SQL words are then checked for extra statements, the opening keyword and forbidden
 * keywords. Each failing check adds its own message.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Core.Application.Migration;

/// <summary>
/// Results from Refused leave IsValid false and carry a single message.
/// </summary>
public sealed record SqlValidationResult
{
    public bool IsValid { get; init; }
    public IReadOnlyList<string> Messages { get; init; } = [];
}

/// <summary>
/// Lets through one read-only statement: a SELECT or a WITH ... SELECT. Refuses comments, several
/// statements and any writing or schema keyword outside string literals.
/// </summary>
public sealed partial class SqlSelectOnlyValidator
{
    public SqlValidationResult Validate(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return Refused("Informe a consulta SQL.");
        }

        // The statement with its literals and quoted names blanked out, so only the SQL words remain.
        var code = new StringBuilder(sql.Length);
        var messages = new List<string>();
        for (var i = 0; i < sql.Length; i++)
        {
            var ch = sql[i];
            if (ch is '\'' or '"' or '`' or '[')
            {
                var close = ch == '[' ? ']' : ch;
                var end = sql.IndexOf(close, i + 1);
                // A doubled quote is an escape inside the literal. In 'it''s' the search from 1
                // finds 3, sees another quote at 4, resumes at 5 and ends at 6. Brackets have no
                // such escape, so the first ']' ends the name.
                while (end >= 0 && close != ']' && end + 1 < sql.Length && sql[end + 1] == close)
                {
                    end = sql.IndexOf(close, end + 2);
                }

                if (end < 0)
                {
                    return Refused("Texto ou identificador entre aspas sem fechamento.");
                }

                // Spaces of the same length keep words apart, so a keyword inside a literal, as
                // 'delete', is never matched below.
                code.Append(' ', end - i + 1);
                i = end;
                continue;
            }

            // Checked only outside literals, so "--" inside a string passes.
            if ((ch == '-' && Next(sql, i) == '-') || (ch == '/' && Next(sql, i) == '*'))
            {
                return Refused("Comentarios nao sao permitidos na consulta.");
            }

            code.Append(ch);
        }

        // Trailing semicolons are dropped first, so "SELECT 1;" passes while "SELECT 1; SELECT 2"
        // keeps a semicolon and fails.
        var text = code.ToString().Trim().TrimEnd(';').TrimEnd();
        if (text.Contains(';'))
        {
            messages.Add("Apenas uma instrucao SQL e permitida.");
        }

        // The \b in the pattern keeps words like "selected" from counting as SELECT.
        if (!StartPattern().IsMatch(text))
        {
            messages.Add("A consulta deve comecar com SELECT ou WITH.");
        }

        // Whole words in any case, reported once each in upper case; INTO is in the list, so
        // SELECT ... INTO is refused as well.
        var forbidden = ForbiddenPattern().Matches(text).Select(match => match.Value.ToUpperInvariant()).Distinct().ToList();
        if (forbidden.Count > 0)
        {
            messages.Add($"Comandos nao permitidos na consulta: {string.Join(", ", forbidden)}.");
        }

        return new SqlValidationResult { IsValid = messages.Count == 0, Messages = messages };
    }

    private static char Next(string sql, int index)
        => index + 1 < sql.Length ? sql[index + 1] : '\0';

    private static SqlValidationResult Refused(string message)
        => new() { Messages = [message] };

    [GeneratedRegex(@"^(select|with)\b", RegexOptions.IgnoreCase)]
    private static partial Regex StartPattern();

    [GeneratedRegex(@"\b(insert|update|delete|merge|upsert|drop|alter|create|truncate|rename|grant|revoke|exec|execute|call|into|copy|lock|attach|detach|pragma|vacuum|reindex|begin|commit|rollback|savepoint)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ForbiddenPattern();
}
