/*
 * Finds the top-level function declarations in a JavaScript source text and describes each one as
 * a callable with its name, line number, description and positional parameters. MaskNonCode first
 * overwrites strings, template strings, comments and regex literals with spaces but keeps line
 * breaks, so brace counting and keyword tests see only code while every index still matches the
 * original text. FindTopLevelFunctions tracks brace depth over that masked copy. At depth zero it
 * reads each `function` keyword, its name and its parameter list, then pairs them with the JSDoc
 * block written just before the declaration. Malformed input raises InvalidDataException,
 * including unbalanced braces, unterminated strings or comments, rest parameters and
 * destructuring.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElnoRa.Core;

public static class WpsJsSourceCatalog
{
    private static readonly Regex JsDocParameterPattern = new(
        @"^@param\s+(?:\{(?<type>[^}]+)\}\s*)?(?:\[(?<optional>[$_\p{L}][$_\p{L}\p{Nd}]*)(?:=(?<default>[^\]]*))?\]|(?<name>[$_\p{L}][$_\p{L}\p{Nd}]*))\s*(?:-\s*)?(?<description>.*)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static IReadOnlyList<WpsJsCallableFunction> FindTopLevelFunctions(string source)
    {
        // The masked copy has exactly the length of source, so every index found in it can be used
        // to slice source directly.
        var masked = MaskNonCode(source);
        var result = new List<WpsJsCallableFunction>();
        var depth = 0;
        for (var index = 0; index < masked.Length; index++)
        {
            var value = masked[index];
            if (value == '{') { depth++; continue; }
            if (value == '}')
            {
                // A closing brace with nothing open is reported with its line in the original
                // source.
                if (depth == 0) throw new InvalidDataException($"JS 源码第 {LineNumber(source, index)} 行存在多余的右花括号。");
                depth--;
                continue;
            }
            // Only depth zero counts. The keyword must be a whole word, and the context check
            // rejects expression forms such as "x = function f()" or "(function f()".
            if (depth != 0 || !MatchesKeyword(masked, index, "function") || !IsFunctionDeclarationContext(masked, index)) continue;

            var cursor = index + "function".Length;
            SkipWhitespace(masked, ref cursor);
            // A generator star between the keyword and the name is skipped.
            if (cursor < masked.Length && masked[cursor] == '*')
            {
                cursor++;
                SkipWhitespace(masked, ref cursor);
            }
            var nameStart = cursor;
            // An anonymous function such as "export default function ()" has no name and is passed
            // over; its body braces are still counted on later iterations.
            if (!TryReadIdentifier(masked, ref cursor, out var functionName)) continue;
            SkipWhitespace(masked, ref cursor);
            if (cursor >= masked.Length || masked[cursor] != '(') throw new InvalidDataException($"JS 顶层 function“{functionName}”缺少参数括号。");
            var parametersStart = cursor;
            // The search runs on the masked text, so parentheses inside string or comment defaults
            // do not unbalance it.
            var parametersEnd = FindMatching(masked, parametersStart, '(', ')');
            // DeclarationStart steps back over a leading "async", so a doc comment above "async
            // function" is still adjacent. The raw source is read because the masked copy has
            // blanked the comment.
            var jsDoc = ReadAdjacentJsDoc(source, DeclarationStart(masked, index));
            if (jsDoc.Ignore)
            {
                // Jumping to the closing parenthesis still lets the loop count the body's braces.
                // Any function nested in the body therefore sits at depth above zero and is never
                // reported.
                index = parametersEnd;
                continue;
            }
            var parameters = ParseParameters(source, masked, functionName, parametersStart + 1, parametersEnd, jsDoc);
            if (parameters.Count > WpsJsArgumentRules.MaximumArgumentCount)
            {
                throw new InvalidDataException($"JS 顶层 function“{functionName}”超过 30 个位置参数。");
            }
            result.Add(new WpsJsCallableFunction
            {
                Name = functionName,
                LineNumber = LineNumber(source, nameStart),
                Description = jsDoc.Description,
                Parameters = parameters
            });
            index = parametersEnd;
        }
        // Braces still open at the end mean the source is truncated or unbalanced.
        if (depth != 0) throw new InvalidDataException("JS 源码花括号未闭合。");
        return result;
    }

    /// <summary>
    /// A default instance stands for "no adjacent doc comment": empty description, no parameter
    /// docs, not ignored.
    /// </summary>
    private sealed record JsDocInfo
    {
        public string Description { get; init; } = "";
        public IReadOnlyDictionary<string, JsDocParameter> Parameters { get; init; } = new Dictionary<string, JsDocParameter>();
        public bool Ignore { get; init; }
    }

    private sealed record JsDocParameter
    {
        /// <summary>
        /// Null when the tag has no type or an unrecognised one. ParseParameters then falls back to
        /// inferring a type from the default value.
        /// </summary>
        public WpsJsArgumentType? Type { get; init; }
        public bool Optional { get; init; }
        public string Description { get; init; } = "";
    }

    /// <summary>
    /// start is the index just after "(" and end is the index of the matching ")", which is
    /// excluded.
    /// </summary>
    private static IReadOnlyList<WpsJsCallableParameter> ParseParameters(
        string source,
        char[] masked,
        string functionName,
        int start,
        int end,
        JsDocInfo jsDoc)
    {
        var parts = new List<(int Start, int End)>();
        var parameterStart = start;
        var nestedParentheses = 0;
        var nestedBrackets = 0;
        var nestedBraces = 0;
        for (var index = start; index < end; index++)
        {
            switch (masked[index])
            {
                case '(': nestedParentheses++; continue;
                case ')': nestedParentheses--; continue;
                case '[': nestedBrackets++; continue;
                case ']': nestedBrackets--; continue;
                case '{': nestedBraces++; continue;
                case '}': nestedBraces--; continue;
                // Commas inside nested brackets, such as the default "f(a, b)" or "[1, 2]", are
                // not separators. Commas inside string defaults are already blanked.
                case ',':
                    if (nestedParentheses == 0 && nestedBrackets == 0 && nestedBraces == 0)
                    {
                        parts.Add((parameterStart, index));
                        parameterStart = index + 1;
                    }
                    continue;
            }
        }
        // The final segment is always added, so "()" gives one empty part and "(a, b)" gives two.
        parts.Add((parameterStart, end));
        if (parts.Count == 1 && string.IsNullOrWhiteSpace(new string(masked[parts[0].Start..parts[0].End])))
        {
            return [];
        }

        var result = new List<WpsJsCallableParameter>(parts.Count);
        for (var position = 0; position < parts.Count; position++)
        {
            var (partStart, partEnd) = parts[position];
            // The rest-parameter check reads the original text because a rest parameter cannot map
            // to a fixed position.
            var partText = source[partStart..partEnd].Trim();
            if (partText.StartsWith("...", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"JS 顶层 function“{functionName}”的剩余参数不能映射为固定 Application.Run 位置参数。");
            }

            var equals = FindTopLevelEquals(masked, partStart, partEnd);
            var name = new string(masked[partStart..(equals < 0 ? partEnd : equals)]).Trim();
            // Patterns such as "{a, b}" or "[x]" fail the identifier test, so destructured
            // parameters are rejected with their 1-based position.
            if (!IsIdentifier(name)) throw new InvalidDataException($"JS 顶层 function“{functionName}”的第 {position + 1} 个参数必须是简单命名参数，不能使用解构。");
            // The default is read from the original source rather than the masked copy, so string
            // literals such as 'abc' survive for InferType and display.
            var defaultExpression = equals < 0 ? "" : source[(equals + 1)..partEnd].Trim();
            jsDoc.Parameters.TryGetValue(name, out var doc);
            // A JSDoc type outranks the inferred one. A parameter is optional if it has a default
            // or is bracketed in JSDoc. A default longer than 160 characters becomes its first 157
            // characters plus "...", exactly 160 in all.
            result.Add(new WpsJsCallableParameter
            {
                Position = position + 1,
                Name = name,
                SuggestedType = doc?.Type ?? InferType(defaultExpression),
                IsOptional = equals >= 0 || doc?.Optional == true,
                DefaultExpression = defaultExpression.Length <= 160
                    ? defaultExpression
                    : defaultExpression[..157] + "...",
                Description = doc?.Description ?? ""
            });
        }
        return result;
    }

    /// <summary>
    /// Returns the first "=" outside parentheses, brackets and braces, or -1. In "x = {a: 1}" it
    /// finds the "=" after x; an "=" inside nesting only falls through to the next character.
    /// </summary>
    private static int FindTopLevelEquals(char[] masked, int start, int end)
    {
        var nestedParentheses = 0;
        var nestedBrackets = 0;
        var nestedBraces = 0;
        for (var index = start; index < end; index++)
        {
            switch (masked[index])
            {
                case '(':
                    nestedParentheses++;
                    continue;
                case ')':
                    nestedParentheses--;
                    continue;
                case '[':
                    nestedBrackets++;
                    continue;
                case ']':
                    nestedBrackets--;
                    continue;
                case '{':
                    nestedBraces++;
                    continue;
                case '}':
                    nestedBraces--;
                    continue;
                case '=':
                    if (nestedParentheses == 0 && nestedBrackets == 0 && nestedBraces == 0) return index;
                    break;
            }
        }
        return -1;
    }

    /// <summary>
    /// Traced examples: "'a'" gives String, "42" gives Integer, "1.5" or "1e3" gives Double, and
    /// "Infinity" or "NaN" parse but are not finite, so they give null. Null means no type is
    /// suggested.
    /// </summary>
    private static WpsJsArgumentType? InferType(string defaultExpression)
    {
        var value = defaultExpression.Trim();
        if (value.Length == 0) return null;
        if (value.Equals("null", StringComparison.OrdinalIgnoreCase)) return WpsJsArgumentType.Null;
        if (value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("false", StringComparison.OrdinalIgnoreCase)) return WpsJsArgumentType.Boolean;
        if (value.StartsWith('"') || value.StartsWith('\'')) return WpsJsArgumentType.String;
        if (int.TryParse(value, out _)) return WpsJsArgumentType.Integer;
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) &&
            double.IsFinite(number)) return WpsJsArgumentType.Double;
        return null;
    }

    private static JsDocInfo ReadAdjacentJsDoc(string source, int functionIndex)
    { var cursor = functionIndex - 1; while (cursor >= 0 && char.IsWhiteSpace(source[cursor])) cursor--;
      if (cursor < 1 || source[cursor] != '/' || source[cursor - 1] != '*') return new JsDocInfo();
      var end = cursor + 1; var start = source.LastIndexOf("/**", cursor - 1, StringComparison.Ordinal);
      if (start < 0 || start + "/**".Length > end - 2 || source.IndexOf("*/", start + "/**".Length, StringComparison.Ordinal) != end - 2) return new JsDocInfo(); var body = source[(start + "/**".Length)..(end - 2)];
      var description = new List<string>(); var parameters = new Dictionary<string, JsDocParameter>(StringComparer.Ordinal);
      var ignore = false; var recognized = false;
      foreach (var raw in body.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
      { var line = raw.Trim(); if (line.StartsWith('*')) line = line[1..].TrimStart();
        // This tag makes FindTopLevelFunctions skip the function entirely.
        if (line.Equals("@elnora-ignore", StringComparison.OrdinalIgnoreCase)) { ignore = true; recognized = true; continue; }
        // A later @param with the same name replaces an earlier one. A bracketed name marks the
        // parameter as optional.
        var match = JsDocParameterPattern.Match(line); if (match.Success) { recognized = true; var name = match.Groups["name"].Success ? match.Groups["name"].Value : match.Groups["optional"].Value;
          parameters[name] = new JsDocParameter { Type = MapJsDocType(match.Groups["type"].Value), Optional = match.Groups["optional"].Success, Description = match.Groups["description"].Value.Trim() };
          continue; }
        // Once any tag has been seen, later plain lines are treated as tag continuations rather
        // than description.
        if (line.StartsWith('@')) { recognized = true; continue; }
        // Only untagged lines before the first tag form the description, joined with single
        // spaces.
        if (!recognized && line.Length > 0) description.Add(line); }
      return new JsDocInfo { Description = string.Join(" ", description), Parameters = parameters, Ignore = ignore }; }
    /// <summary>
    /// For "async  function" this returns the index of the "a" in async; otherwise it returns the
    /// keyword's own index.
    /// </summary>
    private static int DeclarationStart(char[] masked, int functionIndex)
    { var cursor = functionIndex - 1; while (cursor >= 0 && char.IsWhiteSpace(masked[cursor])) cursor--; var asyncStart = cursor - "async".Length + 1;
      return asyncStart >= 0 && MatchesKeyword(masked, asyncStart, "async") ? asyncStart : functionIndex; }
    /// <summary>
    /// The trailing "=" of the optional form "string=" is removed and case is ignored, so
    /// "Integer=" maps to Integer; unknown names give null.
    /// </summary>
    private static WpsJsArgumentType? MapJsDocType(string type)
    { var normalized = type.Trim().TrimEnd('=').ToLowerInvariant(); return normalized switch
    { "string" or "text" => WpsJsArgumentType.String, "int" or "integer" => WpsJsArgumentType.Integer, "number" or "double" or "float" => WpsJsArgumentType.Double,
      "bool" or "boolean" => WpsJsArgumentType.Boolean, "date" or "datetime" => WpsJsArgumentType.DateTime, "null" => WpsJsArgumentType.Null, _ => null }; }

    private static char[] MaskNonCode(string source)
    {
        var masked = source.ToCharArray();
        for (var index = 0; index < source.Length; index++)
        {
            var value = source[index];
            // Each masking helper returns the index of the literal's last character, and the
            // loop's increment moves past it.
            if (value is '"' or '\'') index = MaskQuoted(source, masked, index, value, "字符串");
            else if (value == '`') index = MaskQuoted(source, masked, index, value, "模板字符串");
            else if (value == '/' && index + 1 < source.Length)
            {
                if (source[index + 1] == '/')
                {
                    var end = index + 2;
                    while (end < source.Length && source[end] != '\n') end++;
                    MaskRange(masked, index, end);
                    // The newline itself is left for the next iteration and is never masked.
                    index = end - 1;
                }
                else if (source[index + 1] == '*')
                {
                    var end = source.IndexOf("*/", index + 2, StringComparison.Ordinal);
                    if (end < 0) throw new InvalidDataException($"JS 源码第 {LineNumber(source, index)} 行的块注释未闭合。");
                    MaskRange(masked, index, end + 2);
                    index = end + 1;
                }
                else if (CanStartRegex(masked, index))
                {
                    index = MaskRegex(source, masked, index);
                }
            }
        }
        return masked;
    }

    /// <summary>
    /// Returns the index of the closing quote. Ordinary quotes may not contain a raw newline unless
    /// it is escaped; template strings may span lines.
    /// </summary>
    private static int MaskQuoted(string source, char[] masked, int start, char quote, string label)
    {
        var escaped = false;
        for (var index = start + 1; index < source.Length; index++)
        {
            var value = source[index];
            if (!escaped && value == quote) { MaskRange(masked, start, index + 1); return index; }
            if (quote != '`' && !escaped && value == '\n') throw new InvalidDataException($"JS 源码第 {LineNumber(source, start)} 行的{label}未闭合。");
            // A backslash escapes only the next character, so in 'a\\' the second backslash
            // cancels the first and the following quote closes the string.
            escaped = !escaped && value == '\\';
            if (value != '\\') escaped = false;
        }
        throw new InvalidDataException($"JS 源码第 {LineNumber(source, start)} 行的{label}未闭合。");
    }

    /// <summary>
    /// Returns the index of the last flag character. A slash inside a [...] class does not end the
    /// literal. If a newline or the end of text comes first, start is returned and nothing is
    /// masked, so the slash is treated as ordinary code.
    /// </summary>
    private static int MaskRegex(string source, char[] masked, int start)
    {
        var escaped = false;
        var inCharacterClass = false;
        for (var index = start + 1; index < source.Length; index++)
        {
            var value = source[index];
            if (!escaped)
            {
                if (value == '[') inCharacterClass = true;
                else if (value == ']') inCharacterClass = false;
                else if (value == '/' && !inCharacterClass)
                {
                    var end = index + 1;
                    while (end < source.Length && char.IsLetter(source[end])) end++;
                    MaskRange(masked, start, end);
                    return end - 1;
                }
                else if (value == '\n') return start;
            }
            escaped = !escaped && value == '\\';
            if (value != '\\') escaped = false;
        }
        return start;
    }

    private static bool CanStartRegex(char[] masked, int slash)
    {
        var index = slash - 1;
        while (index >= 0 && char.IsWhiteSpace(masked[index])) index--;
        // In "x = /a/" the "=" allows a regex, while in "a / b" or "(a) / 2" the identifier or ")"
        // makes it division.
        return index < 0 || "=([{,:;!?&|+-*%^~<>".Contains(masked[index]);
    }

    private static void MaskRange(char[] masked, int start, int end)
    {
        // Newlines are kept so that masked code keeps its line structure, and the blanks count as
        // whitespace when skipping backward from a keyword.
        for (var index = start; index < end; index++) if (masked[index] is not ('\n' or '\r')) masked[index] = ' ';
    }

    /// <summary>
    /// open must point at the opening character so that depth starts at one. Text that never closes
    /// throws.
    /// </summary>
    private static int FindMatching(char[] source, int open, char opening, char closing)
    {
        var depth = 0;
        for (var index = open; index < source.Length; index++)
        {
            if (source[index] == opening) depth++;
            else if (source[index] == closing && --depth == 0) return index;
        }
        throw new InvalidDataException("JS function 参数括号未闭合。");
    }

    /// <summary>
    /// Case-sensitive whole-word match: "functionName" and "myfunction" do not match "function".
    /// </summary>
    private static bool MatchesKeyword(char[] source, int index, string keyword)
    {
        if (index + keyword.Length > source.Length) return false;
        for (var offset = 0; offset < keyword.Length; offset++)
            if (source[index + offset] != keyword[offset]) return false;
        return (index == 0 || !IsIdentifierPart(source[index - 1])) &&
               (index + keyword.Length == source.Length || !IsIdentifierPart(source[index + keyword.Length]));
    }

    /// <summary>
    /// Text start, ";" or "}" before the keyword means a statement. Expression punctuation means a
    /// function expression. A preceding word is accepted only if it is a prefix keyword, so "return
    /// function f()" is rejected.
    /// </summary>
    private static bool IsFunctionDeclarationContext(char[] source, int index)
    {
        var cursor = index - 1;
        while (cursor >= 0 && char.IsWhiteSpace(source[cursor])) cursor--;
        if (cursor < 0 || source[cursor] is ';' or '}') return true;
        if (source[cursor] is '(' or ',' or ':' or '=' or '?' or '[') return false;
        if (IsIdentifierPart(source[cursor])) // 识别 async/export default 前缀。
        {
            var end = cursor + 1;
            while (cursor >= 0 && IsIdentifierPart(source[cursor])) cursor--;
            var previous = new string(source[(cursor + 1)..end]);
            return previous is "async" or "export" or "default";
        }
        return true;
    }

    /// <summary>
    /// cursor moves only when an identifier is read; on failure it is left unchanged.
    /// </summary>
    private static bool TryReadIdentifier(char[] source, ref int cursor, out string name)
    {
        name = "";
        if (cursor >= source.Length || !IsIdentifierStart(source[cursor])) return false;
        var start = cursor++;
        while (cursor < source.Length && IsIdentifierPart(source[cursor])) cursor++;
        name = new string(source, start, cursor - start);
        return true;
    }

    /// <summary>
    /// Examples: "a1" passes, while "1a", "a.b" and the empty string fail.
    /// </summary>
    private static bool IsIdentifier(string value) => value.Length > 0 && IsIdentifierStart(value[0]) && value.Skip(1).All(IsIdentifierPart);
    /// <summary>
    /// char.IsLetter accepts any Unicode letter, so non-Latin parameter names are valid.
    /// </summary>
    private static bool IsIdentifierStart(char value) => value is '$' or '_' || char.IsLetter(value);
    private static bool IsIdentifierPart(char value) => IsIdentifierStart(value) || char.IsDigit(value);
    private static void SkipWhitespace(char[] source, ref int cursor)
    { while (cursor < source.Length && char.IsWhiteSpace(source[cursor])) cursor++; }

    /// <summary>
    /// Returns a 1-based line by counting '\n' characters before index, rescanning from the start
    /// on every call.
    /// </summary>
    private static int LineNumber(string source, int index)
    {
        var line = 1;
        for (var cursor = 0; cursor < index && cursor < source.Length; cursor++) if (source[cursor] == '\n') line++;
        return line;
    }
}
