/*
 * Holds one immutable token read from a template: its type and value, and where it lies, both as a
 * line and column and as a start offset and length.
 */
namespace Model
{
    /// <summary>
    /// A token of a template, as the Tokeniser reads it.
    /// </summary>
    public class Token
    {
        public Token(TokenType tokenType, dynamic value, int line, int column, int start, int length)
        {
            TokenType = tokenType;
            Value = value;
            Line = line;
            Column = column;
            Position = start;
            Length = length;
        }

        public TokenType TokenType { get; }
        public dynamic Value { get; }
        public int Line { get; }
        public int Column { get; }
        public int Position { get; }
        public int Length { get; }
    }
}
