/*
 * Names the node kinds of the template model: text, variables, tags such as For and If, logical
 * and comparison operators, literals, filters.
 */
namespace Model
{
    public enum NodeType
    {
        Text,
        Variable,
        Parameter,
        Indexed,
        For,
        Block,
        If,

        Boolean,
        And,
        Or,
        Equal,
        NotEqual,
        GreaterThan,
        LessThan,
        GreaterThanEqual,
        LessThanEqual,
        Not,

        String,
        Number,

        Filter,

        PowerShell,
    }
}
