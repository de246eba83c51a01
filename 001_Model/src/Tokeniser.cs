/*
 * Splits a template string into a lazily produced sequence of tokens. Outside markers, characters
 * pile up as Text. "??" opens and closes a variable, "?%" and "%?" open and close a tag, and "?#"
 * to "#?" encloses a comment. Inside a tag or variable, each TagOrVariable call reads one token:
 * an operator, separator, bracket, quoted string, number, name or one of the keywords
 * and/or/true/false. _start and _pos bound the token being built. Each helper builds its token
 * from that span and moves _start up to _pos, and line and column are computed from _start.
 */
namespace Model;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public class Tokeniser
{
    private readonly string _template;
    /// <summary>
    /// Next character to examine.
    /// </summary>
    private int _pos;
    /// <summary>
    /// First character of the pending token; the span _start.._pos becomes the token's text and
    /// length.
    /// </summary>
    private int _start;
    /// <summary>
    /// Chooses between ParseText (plain text) and TagOrVariable (inside markers) on each pass.
    /// </summary>
    private bool _inTagOrVariable;

    public bool IncludeCommentsAndWhitespace { get; set; }

    private Tokeniser(string template)
    {
        _template = template;
    }

    /// <summary>
    /// The private GetTokens is an iterator, so nothing is scanned and no error is thrown until the
    /// result is enumerated. Each enumeration resets the position and rescans from the start.
    /// </summary>
    public static IEnumerable<Token> GetTokens(string template, bool includeCommentsAndWhitespace = false)
    {
        var tokeniser = new Tokeniser(template) { IncludeCommentsAndWhitespace = includeCommentsAndWhitespace };
        return tokeniser.GetTokens();
    }

    private IEnumerable<Token> GetTokens()
    {
        _start = _pos = 0;
        _inTagOrVariable = false;

        while (_pos < _template.Length)
        {
            if (!_inTagOrVariable)
            {
                foreach (var token in ParseText())
                    yield return token;
                continue;
            }

            foreach (var token in TagOrVariable())
                yield return token;
        }

        // Reached when the template ends inside an open tag or variable, including after an
        // unterminated quoted string.
        if (_inTagOrVariable)
            throw new ApplicationException("Unexpected end of template in line " + GetLineNumber() + " column " + GetColumnNumber());

        // Flushes trailing text. For "Hi ??x?? there" the tokens are Text "Hi ", Variable, Name
        // "x", Variable, Text " there".
        if (_pos > _start)
            yield return CreateToken(TokenType.Text, _template.Substring(_start, _pos - _start));
    }

    private IEnumerable<Token> ParseText()
    {
        // Plain text advances one character per call and stays pending until a marker or the end
        // flushes it.
        var remaining = _template.Substring(_pos);
        if (remaining.StartsWith("??"))
        {
            if (_pos > _start)
                yield return CreateToken(TokenType.Text, _template.Substring(_start, _pos - _start));
            _pos += 2;
            yield return CreateToken(TokenType.Variable);
            _inTagOrVariable = true;
        }
        else if (remaining.StartsWith("?%"))
        {
            if (_pos > _start)
                yield return CreateToken(TokenType.Text, _template.Substring(_start, _pos - _start));
            _pos += 2;
            yield return CreateToken(TokenType.StartTag);
            _inTagOrVariable = true;
        }
        else if (remaining.StartsWith("?#"))
        {
            if (_pos > _start)
                yield return CreateToken(TokenType.Text, _template.Substring(_start, _pos - _start));
            // _start already sits on "?#" here, so the comment token spans from its opener through
            // its closer. The mode does not change.
            var comment = MatchComment();
            if (comment != null && IncludeCommentsAndWhitespace)
                yield return comment;
        }
        else
        {
            _pos++;
        }
    }

    private IEnumerable<Token> TagOrVariable()
    {
        // Leading whitespace is consumed and _start moved past it, so the next token begins after
        // it.
        var whiteSpace = WhiteSpace();
        if (whiteSpace != null && IncludeCommentsAndWhitespace)
            yield return whiteSpace;

        // The template ended after whitespace inside a tag; GetTokens then throws, since the mode
        // is still open.
        if (_pos >= _template.Length)
            yield break;

        // Two-character operators are found by peeking at the next character: ">=" gives
        // GreaterThanEqual, while ">" followed by anything else gives GreaterThan. The same
        // applies to "<" and "!".
        switch (_template[_pos])
        {
            case '|':
                _pos++;
                yield return CreateToken(TokenType.FilterSeparator);
                break;
            case '\'':
                yield return MatchString('\'');
                break;
            case '"':
                yield return MatchString('\"');
                break;
            case '@':
                yield return MatchVerbatimString();
                break;
            case ',':
                _pos++;
                yield return CreateToken(TokenType.ParameterSeparator);
                break;
            case '(':
                _pos++;
                yield return CreateToken(TokenType.OpenBracket);
                break;
            case ')':
                _pos++;
                yield return CreateToken(TokenType.CloseBracket);
                break;
            case '>':
                if (_pos + 1 < _template.Length && _template[_pos + 1] == '=')
                {
                    _pos += 2;
                    yield return CreateToken(TokenType.GreaterThanEqual);
                    break;
                }
                _pos++;
                yield return CreateToken(TokenType.GreaterThan);
                break;
            case '<':
                if (_pos + 1 < _template.Length && _template[_pos + 1] == '=')
                {
                    _pos += 2;
                    yield return CreateToken(TokenType.LessThanEqual);
                    break;
                }
                _pos++;
                yield return CreateToken(TokenType.LessThan);
                break;
            case '!':
                if (_pos + 1 < _template.Length && _template[_pos + 1] == '=')
                {
                    _pos += 2;
                    yield return CreateToken(TokenType.NotEqual);
                    break;
                }
                _pos++;
                yield return CreateToken(TokenType.Not);
                break;
            default:
                var remaining = _template.Substring(_pos);
                // Either closer ends the mode, whichever opener started it. "??" emits another
                // Variable token, so a variable comes out as Variable, contents, Variable.
                if (remaining.StartsWith("??"))
                {
                    _pos += 2;
                    yield return CreateToken(TokenType.Variable);
                    _inTagOrVariable = false;
                    break;
                }
                if (remaining.StartsWith("%?"))
                {
                    _pos += 2;
                    yield return CreateToken(TokenType.EndTag);
                    _inTagOrVariable = false;
                    break;
                }
                // Names may contain letters, digits, '_' and '.', so "order.Total_2" is a single
                // Name. Keywords match case-insensitively ("AND" gives And), while Names keep
                // their original case.
                if (char.IsLetter(_template[_pos]) || _template[_pos] == '_')
                {
                    while (_pos < _template.Length && (char.IsLetterOrDigit(_template[_pos]) || _template[_pos] == '_' || _template[_pos] == '.'))
                        _pos++;
                    switch (_template.Substring(_start, _pos - _start).ToLowerInvariant())
                    {
                        case "and":
                            yield return CreateToken(TokenType.And);
                            break;
                        case "or":
                            yield return CreateToken(TokenType.Or);
                            break;
                        case "true":
                            yield return CreateToken(TokenType.True);
                            break;
                        case "false":
                            yield return CreateToken(TokenType.False);
                            break;
                        default:
                            yield return CreateToken(TokenType.Name, _template.Substring(_start, _pos - _start));
                            break;
                    }
                    break;
                }
                // Reached only when the character is not a letter or '_', so names may contain
                // digits but not start with one.
                if (char.IsNumber(_template[_pos]))
                {
                    yield return MatchNumber();
                    break;
                }
                // A single '=' matches nothing here and ends in the exception below.
                if (remaining.StartsWith("=="))
                {
                    _pos += 2;
                    yield return CreateToken(TokenType.Equal);
                    break;
                }
                // A comment inside a tag is consumed without leaving the tag.
                if (remaining.StartsWith("?#"))
                {
                    var comment = MatchComment();
                    if (IncludeCommentsAndWhitespace)
                        yield return comment;
                    break;
                }
                // For example a lone '=', a '%' not followed by '?', or a '.' that does not follow
                // a name.
                throw new ApplicationException("Unexpected token in line " + GetLineNumber() + " column " + GetColumnNumber());
        }
    }

    /// <summary>
    /// Reads digits only, with no sign or decimal point. "12.5" yields Number 12, and the '.' then
    /// throws. A run too long for int makes int.Parse throw.
    /// </summary>
    private Token MatchNumber()
    {
        while (_pos < _template.Length && char.IsNumber(_template[_pos]))
            _pos++;

        return CreateToken(TokenType.Number, int.Parse(_template.Substring(_start, _pos - _start), CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// A backslash makes the next character literal: 'it\'s' gives it's and "\n" gives n. An
    /// unterminated string runs to the end of the template, and GetTokens then reports the
    /// unexpected end.
    /// </summary>
    private Token MatchString(char quote)
    {
        var sb = new StringBuilder();
        _pos++;
        while (_pos < _template.Length && _template[_pos] != quote)
        {
            if (_template[_pos] == '\\')
            {
                if (++_pos >= _template.Length)
                    throw new ApplicationException("Unexpected token in line " + GetLineNumber() + " column " + GetColumnNumber());
            }
            sb.Append(_template[_pos]);
            _pos++;
        }
        _pos++;

        return CreateToken(TokenType.String, sb.ToString());
    }

    /// <summary>
    /// A doubled quote stands for one quote, so @'it''s' gives it's. Backslashes stay literal.
    /// </summary>
    private Token? MatchVerbatimString()
    {
        var sb = new StringBuilder();
        _pos++;
        if (_pos >= _template.Length)
            throw new ApplicationException("Expected verbatim string in template.");
        if (_template[_pos] != '\'' && _template[_pos] != '"')
            throw new ApplicationException("@ must be followed by single or double quote to start string.");
        var quote = _template[_pos];
        _pos++;
        while (_pos < _template.Length)
        {
            if (_template[_pos] == quote)
            {
                if (_pos + 1 >= _template.Length || _template[_pos + 1] != quote)
                    break;
                _pos++;
            }
            sb.Append(_template[_pos]);
            _pos++;
        }
        _pos++;

        return CreateToken(TokenType.String, sb.ToString());
    }

    private Token? WhiteSpace()
    {
        _start = _pos;
        while (_pos < _template.Length && char.IsWhiteSpace(_template[_pos]))
            _pos++;

        if (_start == _pos)
            return null;

        // The token's position is that of the first whitespace character.
        var token = new Token(TokenType.WhiteSpace, null, GetLineNumber(), GetColumnNumber(), _start, _pos - _start);
        _start = _pos;
        return token;
    }

    /// <summary>
    /// The search for "#?" starts at the opener itself, so "?#?" already forms a complete
    /// three-character comment. An unclosed comment runs to the end of the template without error.
    /// </summary>
    private Token MatchComment()
    {
        while (_pos < _template.Length)
        {
            if (_template.Substring(_pos).StartsWith("#?", StringComparison.Ordinal))
            {
                _pos += 2;
                var token = new Token(TokenType.Comment, null, GetLineNumber(), GetColumnNumber(), _start, _pos - _start);
                _start = _pos;
                return token;
            }
            _pos++;
        }
        var t = new Token(TokenType.Comment, null, GetLineNumber(), GetColumnNumber(), _start, _pos - _start);
        _start = _pos;
        return t;
    }

    private Token CreateToken(TokenType tokenType, object? value = null)
    {
        // Line and column are taken before _start moves, so they describe the token's first
        // character.
        var token = new Token(tokenType, value, GetLineNumber(), GetColumnNumber(), _start, _pos - _start);
        _start = _pos;
        return token;
    }

    private int GetLineNumber()
    {
        // 1-based; counts the '\n' characters before _start.
        var lineNumber = 1;
        for (var i = 0; i < _template.Length && i < _start; i++)
            if (_template[i] == '\n')
                lineNumber++;
        return lineNumber;
    }

    private int GetColumnNumber()
    {
        var columnNumber = 1;
        for (var i = 0; i < _template.Length && i < _start; i++)
            if (_template[i] == '\n')
                columnNumber = 1;
            else
                columnNumber++;
        return columnNumber;
    }
}
