/*
 * Splits a template string into tokens by switching between a text mode and a tag mode. Text mode
 * gathers literal text until it meets ?? (a variable), ?% (a tag) or ?# (a comment). Tag mode then
 * yields names, literals, operators and separators until ?? or %? switches back. Two indices drive
 * both modes: _pos is the scan point and _start marks where the pending token began, and each
 * token-making helper moves _start up to _pos. Tokens are produced lazily, so errors for bad input
 * are thrown while the sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Templates
{
    public class Tokeniser
    {
        /// <summary>
        /// When false, whitespace inside tags and all comments are consumed but not yielded.
        /// </summary>
        public bool IncludeCommentsAndWhitespace { get; set; }

        private readonly string _template;

        /// <summary>
        /// Text between _start and _pos is the pending token; every helper that builds a token sets
        /// _start to _pos afterwards.
        /// </summary>
        private int _pos;
        private int _start;
        private bool _inTagOrVariable;

        private Tokeniser(string template)
        {
            _template = template;
        }

        /// <summary>
        /// Nothing is scanned until the result is enumerated, so exceptions surface in the caller's
        /// loop rather than here.
        /// </summary>
        public static IEnumerable<Token> GetTokens(string template, bool includeCommentsAndWhitespace = false)
        {
            return new Tokeniser(template) { IncludeCommentsAndWhitespace = includeCommentsAndWhitespace }.GetTokens();
        }

        private IEnumerable<Token> GetTokens()
        {
            // The scan state lives on the instance, so each new enumeration restarts at zero and
            // enumerations of one result must not overlap.
            _start = _pos = 0;
            _inTagOrVariable = false;

            while (_pos < _template.Length)
            {
                if (_inTagOrVariable)
                {
                    foreach (var token in TagOrVariable()) yield return token;
                }
                else
                {
                    foreach (var token in ParseText()) yield return token;
                }
            }

            // Reached when a ?? or ?% is never closed, or when an unterminated string ran past the
            // end.
            if (_inTagOrVariable)
                throw new ApplicationException("Unexpected end of template in line " + GetLineNumber() + " column " + GetColumnNumber());

            // Flushes literal text left after the last tag.
            if (_pos > _start)
                yield return CreateToken(TokenType.Text, _template.Substring(_start, _pos - _start));
        }

        private IEnumerable<Token> ParseText()
        {
            // There is no escape for ??: it always opens a variable, and any pending text is
            // emitted first as its own token.
            if (_template.Substring(_pos).StartsWith("??"))
            {
                if (_pos > _start) yield return CreateToken(TokenType.Text, _template.Substring(_start, _pos - _start));
                _pos += 2;
                yield return CreateToken(TokenType.Variable);
                _inTagOrVariable = true;
                yield break;
            }

            if (_template.Substring(_pos).StartsWith("?%"))
            {
                if (_pos > _start) yield return CreateToken(TokenType.Text, _template.Substring(_start, _pos - _start));
                _pos += 2;
                yield return CreateToken(TokenType.StartTag);
                _inTagOrVariable = true;
                yield break;
            }

            // In "ab?#note#?cd" the text "ab" is flushed, then the comment consumes through #?,
            // and "cd" starts a fresh pending text.
            if (_template.Substring(_pos).StartsWith("?#"))
            {
                if (_pos > _start) yield return CreateToken(TokenType.Text, _template.Substring(_start, _pos - _start));
                var comment = MatchComment();
                if (comment != null && IncludeCommentsAndWhitespace) yield return comment;
            }
            else
            {
                // An ordinary character stays in the pending text; _start is not moved.
                _pos++;
            }
        }

        private IEnumerable<Token> TagOrVariable()
        {
            // Also resets _start to _pos even when there is no whitespace, so the next token
            // starts at the right place.
            var whiteSpace = WhiteSpace();
            if (whiteSpace != null && IncludeCommentsAndWhitespace) yield return whiteSpace;

            // Whitespace running to the end leaves the tag open, so the outer loop stops and
            // throws.
            if (_pos >= _template.Length) yield break;

            switch (_template[_pos])
            {
                case '|':
                    _pos++;
                    yield return CreateToken(TokenType.FilterSeparator);
                    yield break;
                case '\'':
                    yield return MatchString('\'');
                    yield break;
                case '"':
                    yield return MatchString('\"');
                    yield break;
                case ',':
                    _pos++;
                    yield return CreateToken(TokenType.ParameterSeparator);
                    yield break;
                case '(':
                    _pos++;
                    yield return CreateToken(TokenType.OpenBracket);
                    yield break;
                case ')':
                    _pos++;
                    yield return CreateToken(TokenType.CloseBracket);
                    yield break;
                case '>':
                    // One character of lookahead picks the longer operator: ">=" gives
                    // GreaterThanEqual, ">5" gives GreaterThan then a Number.
                    if (_pos + 1 < _template.Length && _template[_pos + 1] == '=')
                    {
                        _pos += 2;
                        yield return CreateToken(TokenType.GreaterThanEqual);
                    }
                    else
                    {
                        _pos++;
                        yield return CreateToken(TokenType.GreaterThan);
                    }
                    yield break;
                case '<':
                    if (_pos + 1 < _template.Length && _template[_pos + 1] == '=')
                    {
                        _pos += 2;
                        yield return CreateToken(TokenType.LessThanEqual);
                    }
                    else
                    {
                        _pos++;
                        yield return CreateToken(TokenType.LessThan);
                    }
                    yield break;
                case '!':
                    if (_pos + 1 < _template.Length && _template[_pos + 1] == '=')
                    {
                        _pos += 2;
                        yield return CreateToken(TokenType.NotEqual);
                    }
                    else
                    {
                        _pos++;
                        yield return CreateToken(TokenType.Not);
                    }
                    yield break;
            }

            // Either closer clears the same flag, whichever opener was used.
            if (_template.Substring(_pos).StartsWith("??"))
            {
                _pos += 2;
                yield return CreateToken(TokenType.Variable);
                _inTagOrVariable = false;
                yield break;
            }

            if (_template.Substring(_pos).StartsWith("%?"))
            {
                _pos += 2;
                yield return CreateToken(TokenType.EndTag);
                _inTagOrVariable = false;
                yield break;
            }

            // Dots are part of a name, so "user.name" is one Name token; keywords match
            // case-insensitively ("AND" gives And), while other names keep their original case.
            if (char.IsLetter(_template[_pos]) || _template[_pos] == '_')
            {
                while (_pos < _template.Length && (char.IsLetterOrDigit(_template[_pos]) || _template[_pos] == '_' || _template[_pos] == '.')) _pos++;
                switch (_template.Substring(_start, _pos - _start).ToLowerInvariant())
                {
                    case "and":
                        yield return CreateToken(TokenType.And);
                        yield break;
                    case "or":
                        yield return CreateToken(TokenType.Or);
                        yield break;
                    case "true":
                        yield return CreateToken(TokenType.True);
                        yield break;
                    case "false":
                        yield return CreateToken(TokenType.False);
                        yield break;
                    default:
                        yield return CreateToken(TokenType.Name, _template.Substring(_start, _pos - _start));
                        yield break;
                }
            }

            // Only whole digits are read, so "12.5" yields Number 12 and then throws at '.', which
            // no branch accepts.
            if (char.IsNumber(_template[_pos]))
            {
                yield return MatchNumber();
                yield break;
            }

            // A single '=' matches nothing here and falls through to the exception.
            if (_template.Substring(_pos).StartsWith("=="))
            {
                _pos += 2;
                yield return CreateToken(TokenType.Equal);
                yield break;
            }

            if (_template.Substring(_pos).StartsWith("?#"))
            {
                var comment = MatchComment();
                if (IncludeCommentsAndWhitespace) yield return comment;
                yield break;
            }

            // The reported position is that of _start, the beginning of the unrecognised token.
            throw new ApplicationException("Unexpected token in line " + GetLineNumber() + " column " + GetColumnNumber());
        }

        private Token MatchNumber()
        {
            while (_pos < _template.Length && char.IsNumber(_template[_pos])) _pos++;
            // The value is an int; digits beyond Int32 range make int.Parse throw
            // OverflowException, and Unicode numerals accepted by char.IsNumber, such as '²', make
            // it throw FormatException.
            return CreateToken(TokenType.Number, int.Parse(_template.Substring(_start, _pos - _start), NumberStyles.Integer, CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Returns the unquoted content; a backslash makes the next character literal, so 'it\'s'
        /// gives it's and \n gives n.
        /// </summary>
        private Token MatchString(char quote)
        {
            var sb = new StringBuilder();
            _pos++;
            while (_pos < _template.Length && _template[_pos] != quote)
            {
                // A backslash as the final character leaves nothing to escape, so it throws.
                if (_template[_pos] == '\\' && ++_pos >= _template.Length)
                {
                    throw new ApplicationException("Unexpected token in line " + GetLineNumber() + " column " + GetColumnNumber());                        
                }
                sb.Append(_template[_pos]);
                _pos++;
            }
            // Skips the closing quote; if none was found _pos ends one past the length, and
            // GetTokens then throws because the tag is still open.
            _pos++;
            return CreateToken(TokenType.String, sb.ToString());
        }

        private Token WhiteSpace()
        {
            // Whitespace positions are taken before _start moves, so the token reports where the
            // run began.
            _start = _pos;
            while (_pos < _template.Length && char.IsWhiteSpace(_template[_pos])) _pos++;
            if (_start == _pos) return null;
            var token = new Token(TokenType.WhiteSpace, null, GetLineNumber(), GetColumnNumber(), _start, _pos - _start);
            _start = _pos;
            return token;
        }

        /// <summary>
        /// Scans from the opening ?# up to and including the first #?; an unclosed comment silently
        /// consumes the rest of the template.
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
            var unclosed = new Token(TokenType.Comment, null, GetLineNumber(), GetColumnNumber(), _start, _pos - _start);
            _start = _pos;
            return unclosed;
        }

        private Token CreateToken(TokenType tokenType, dynamic value = null)
        {
            // Each token records the line and column of _start, its offset and its length, so a
            // String token's length includes both quotes.
            Token token = new Token(tokenType, value, GetLineNumber(), GetColumnNumber(), _start, _pos - _start);
            _start = _pos;
            return token;
        }

        /// <summary>
        /// Counts newlines before _start: in "ab\ncd" with _start at 4 the line is 2.
        /// </summary>
        private int GetLineNumber()
        {
            var line = 1;
            for (var i = 0; i < _template.Length && i < _start; i++) if (_template[i] == '\n') line++;
            return line;
        }

        /// <summary>
        /// Resets to 1 after each newline: in "ab\ncd" with _start at 4, 'c' makes it 2, so column
        /// 2.
        /// </summary>
        private int GetColumnNumber()
        {
            var column = 1;
            for (var i = 0; i < _template.Length && i < _start; i++) if (_template[i] == '\n') column = 1; else column++;
            return column;
        }
    }
}
