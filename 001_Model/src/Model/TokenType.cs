namespace Model
{
    /// <summary>
    /// Kinds of token a template is split into. The first four cover the template body; the rest
    /// describe the finer pieces inside a tag or variable delimiter, plus whitespace and comments.
    /// </summary>
    public enum TokenType
    {
        Text,	            // Any text outside a tag
        Variable,		    // ?? - Delimiter for a variable that needs to be resolved
        StartTag,		    // ?% - Opening delimiter for a tag
        EndTag,			    // %? - Closing delimiter for a tag

        Name,			    // Name of a (property|variable) with in a tag
        FilterSeparator,	// Pipe character, '|', used to delimit a filter

        ParameterSeparator, // Comma, ',', used to separate values/variables for function parameters and array indexes
        String,			    // 'string' - Text enclosed in matching single or double quotes
        Number,			    // 12345 - A string of matching digits.
        Equal,			    // "=="
        NotEqual,		    // "!="
        GreaterThan,		// ">"
        GreaterThanEqual,	// ">="
        LessThan,		    // "<"
        LessThanEqual,		// "<="
        And,			    // "and"
        Or,			        // "or"
        Not,			    // "!"
        True,			    // "true"
        False,			    // "false"
        OpenBracket,		// "("
        CloseBracket,		// ")"
        WhiteSpace,		    // "\s+"
        Comment,		    // "?#  comment body #?"
    }	
}
