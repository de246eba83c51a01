/*
 * Turns a template string into a tree of ParseTreeNode objects by recursive descent over the
 * tokens from Tokeniser.GetTokens. The top-level loop appends text and variable nodes to whichever
 * node is on top of a stack. ParseTag pushes For, If and Block nodes when a block opens and pops
 * them when it closes, so content in between nests inside the open block. Conditions in if tags
 * descend through a precedence chain from Or down to Term, and variables and strings may carry
 * filters with parameters. Every method reads the shared current token and advances it only
 * through Match, which throws ApplicationException with line and column on a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Model
{
    public class Parser
    {
        private readonly string _template;
        /// <summary>
        /// Primed once in Parse and then moved forward only by Match.
        /// </summary>
        private IEnumerator<Token> _tokens;
        /// <summary>
        /// Mirrors the enumerator's current token and becomes null once the stream is exhausted,
        /// which ends the loop in Parse.
        /// </summary>
        private Token _currentToken;
        /// <summary>
        /// The bottom entry is the root node, and the top is the node that new children are added
        /// to. Each open for or if tag leaves two entries here, its For or If node and the Block
        /// above it, until the closing tag pops them.
        /// </summary>
        private readonly Stack<ParseTreeNode> _resultStack = new Stack<ParseTreeNode>();
        /// <summary>
        /// Private because the stack and enumerator are never reset, so an instance can parse only
        /// once; the static Parse builds a fresh instance per call.
        /// </summary>
        private Parser(string template)
        {
            _template = template;
        }

        public static ParseTreeNode Parse(string template)
        {
            Parser parser = new Parser(template);
            return parser.Parse();
        }

        private ParseTreeNode Parse()
        {

            // The root is pushed first so that top-level text and variables have a parent to join.
            _resultStack.Push(new ParseTreeNode());
            _tokens = Tokeniser.GetTokens(_template, false).GetEnumerator();
            // With an empty token stream the loop is skipped and the root is returned with no
            // children.
            _currentToken = _tokens.MoveNext() ? _tokens.Current : null;
            while (_currentToken != null)
            {
                switch (_currentToken.TokenType)
                {
                    case TokenType.Text:
                        _resultStack.Peek().Children.Add(new ParseTreeNode(NodeType.Text, _currentToken.Value));
                        Match(TokenType.Text);
                        break;
                    case TokenType.Variable:
                        // Variable output sits between two Variable delimiter tokens, and Value
                        // reads the string or name in between, including any filters.
                        Match(TokenType.Variable);
                        _resultStack.Peek().Children.Add(Value());
                        Match(TokenType.Variable);
                        break;
                    case TokenType.StartTag:
                        ParseTag();
                        break;
                    default:
                        // Any other token at top level, such as an EndTag or an operator outside a
                        // tag, is rejected here.
                        throw new ApplicationException(string.Format("Unexpected token  {0} at line {1} column {2}",
                            _currentToken.Value,
                            _currentToken.Line,
                            _currentToken.Column));
                }
            }

            // A Stack enumerates from the top, so Last() is the bottom entry, the root pushed at
            // the start; it is returned even if blocks are still open.
            return _resultStack.Last();
        }

        private void ParseTag()
        {
            Match(TokenType.StartTag);

            // The name token's value selects the tag kind and stays current, so each case's
            // Match(Name, ...) consumes it. An unrecognised name matches no case and reaches
            // Match(EndTag) with that token still current.
            string blockName = (string)_currentToken.Value;
            switch (blockName)
            {
                case "PowerShell":
                    {
                        ParseTreeNode node = new ParseTreeNode(NodeType.PowerShell);
                        Match(TokenType.Name, "PowerShell");
                        Match(TokenType.OpenBracket);
                        // A PowerShell tag takes one bracketed string, stored as the node's only
                        // child.
                        node.Children.Add(new ParseTreeNode(NodeType.String, _currentToken.Value));
                        Match(TokenType.String);
                        Match(TokenType.CloseBracket);
                        _resultStack.Peek().Children.Add(node);
                    }
                    break;
                case "for":
                    {
                        ParseTreeNode node = new ParseTreeNode(NodeType.For);
                        Match(TokenType.Name, "for");
                        // For children in order: the loop name as an Indexed node, the collection
                        // as a Variable (which may carry filters), then the Block holding the
                        // body.
                        node.Children.Add(new ParseTreeNode(NodeType.Indexed, _currentToken.Value));
                        Match(TokenType.Name);
                        Match(TokenType.Name, "in");
                        node.Children.Add(Variable());
                        _resultStack.Peek().Children.Add(node);
                        // For and then Block are pushed, so the body lands in the Block and endfor
                        // must pop both.
                        _resultStack.Push(node);

                        ParseTreeNode block = new ParseTreeNode(NodeType.Block);
                        _resultStack.Peek().Children.Add(block);
                        _resultStack.Push(block);
                    }
                    break;
                case "endfor":
                    Match(TokenType.Name, "endfor");
                    // The && short-circuits, so For is popped only once the Block is confirmed.
                    // For example, "for x in items", text a, "endfor" gives root with For[Indexed
                    // x, Variable items, Block[Text a]].
                    if (_resultStack.Pop().NodeType == NodeType.Block && _resultStack.Pop().NodeType == NodeType.For)
                    {
                        break;
                    }
                    throw new ApplicationException(string.Format("endfor tag without for tag at line {0} column {1}", _currentToken.Line, _currentToken.Column));
                case "if":
                    {
                        Match(TokenType.Name, "if");
                        ParseTreeNode node = new ParseTreeNode(NodeType.If);
                        _resultStack.Peek().Children.Add(node);
                        _resultStack.Push(node);
                        // The condition is added after the If node is pushed, so it becomes child
                        // 0, ahead of the Block.
                        node.Children.Add(Expression());

                        ParseTreeNode block = new ParseTreeNode(NodeType.Block);
                        _resultStack.Peek().Children.Add(block);
                        _resultStack.Push(block);
                    }
                    break;
                case "else":
                    Match(TokenType.Name, "else");
                    // The then-Block is popped but the If node is only peeked, so it stays open
                    // and the new Block becomes its third child: condition, then-block,
                    // else-block. endif later pops this else Block and the If.
                    if (!(_resultStack.Pop().NodeType == NodeType.Block && _resultStack.Peek().NodeType == NodeType.If))
                    {
                        throw new ApplicationException(string.Format("else tag without if tag at line {0} column {1}", _currentToken.Line, _currentToken.Column));
                    }
                    {
                        ParseTreeNode block = new ParseTreeNode(NodeType.Block);
                        _resultStack.Peek().Children.Add(block);
                        _resultStack.Push(block);
                    }
                    break;
                case "endif":
                    Match(TokenType.Name, "endif");
                    if (!(_resultStack.Pop().NodeType == NodeType.Block && _resultStack.Pop().NodeType == NodeType.If))
                    {
                        throw new ApplicationException(string.Format("endif tag without if tag at line {0} column {1}", _currentToken.Line, _currentToken.Column));
                    }
                    break;
            }
            // Whatever its kind, every tag must close with an EndTag token.
            Match(TokenType.EndTag);
        }

        private ParseTreeNode Expression()
        {
            return Or();
        }

        /// <summary>
        /// Or and And loop, so they associate to the left: "a or b or c" gives Or(Or(a, b), c).
        /// From loosest to tightest the chain is Or, And, Equality, Relational, Not, Term.
        /// </summary>
        private ParseTreeNode Or()
        {
            ParseTreeNode left = And();
            while (_currentToken.TokenType == TokenType.Or)
            {
                Match(TokenType.Or);
                left = new ParseTreeNode(NodeType.Or, null, new[] { left, And() });
            }
            return left;
        }

        private ParseTreeNode And()
        {
            ParseTreeNode left = Equality();
            while (_currentToken.TokenType == TokenType.And)
            {
                Match(TokenType.And);
                left = new ParseTreeNode(NodeType.And, null, new[] { left, Equality() });
            }
            return left;
        }

        /// <summary>
        /// Only one equality operator is taken, so in "a == b == c" the second == is left current,
        /// and the Match(EndTag) in ParseTag then throws on it.
        /// </summary>
        private ParseTreeNode Equality()
        {
            ParseTreeNode term = Relational();
            switch (_currentToken.TokenType)
            {
                case TokenType.Equal:
                    Match(TokenType.Equal);
                    return new ParseTreeNode(NodeType.Equal, null, new[] { term, Relational() });
                case TokenType.NotEqual:
                    Match(TokenType.NotEqual);
                    return new ParseTreeNode(NodeType.NotEqual, null, new[] { term, Relational() });
            }
            return term;
        }

        /// <summary>
        /// Also limited to one operator. Its operands come from Not, so "not a &gt; b" parses as
        /// GreaterThan(Not(a), b).
        /// </summary>
        private ParseTreeNode Relational()
        {
            ParseTreeNode term = Not();
            switch (_currentToken.TokenType)
            {
                case TokenType.GreaterThan:
                    Match(TokenType.GreaterThan);
                    return new ParseTreeNode(NodeType.GreaterThan, null, new[] { term, Not() });
                case TokenType.LessThan:
                    Match(TokenType.LessThan);
                    return new ParseTreeNode(NodeType.LessThan, null, new[] { term, Not() });
                case TokenType.GreaterThanEqual:
                    Match(TokenType.GreaterThanEqual);
                    return new ParseTreeNode(NodeType.GreaterThanEqual, null, new[] { term, Not() });
                case TokenType.LessThanEqual:
                    Match(TokenType.LessThanEqual);
                    return new ParseTreeNode(NodeType.LessThanEqual, null, new[] { term, Not() });
            }
            return term;
        }

        /// <summary>
        /// Not covers a single Term. In "not not a" the second not reaches Term, which has no case
        /// for it and throws.
        /// </summary>
        private ParseTreeNode Not()
        {
            if (_currentToken.TokenType != TokenType.Not)
                return Term();

            Match(TokenType.Not);
            return new ParseTreeNode(NodeType.Not, null, new[] { Term() });
        }

        private ParseTreeNode Term()
        {
            switch (_currentToken.TokenType)
            {
                case TokenType.True:
                    Match(TokenType.True);
                    return new ParseTreeNode(NodeType.Boolean, true);
                case TokenType.False:
                    Match(TokenType.False);
                    return new ParseTreeNode(NodeType.Boolean, false);
                case TokenType.Name:
                    return Variable();
                case TokenType.String:
                    {
                        ParseTreeNode node = new ParseTreeNode(NodeType.String, _currentToken.Value);
                        Match(TokenType.String);
                        return node;
                    }
                case TokenType.Number:
                    {
                        ParseTreeNode node = new ParseTreeNode(NodeType.Number, _currentToken.Value);
                        Match(TokenType.Number);
                        return node;
                    }
                // Brackets add no node of their own; the inner expression is returned as it is, so
                // grouping shows only in the shape of the tree.
                case TokenType.OpenBracket:
                    Match(TokenType.OpenBracket);
                    ParseTreeNode expression = Expression();
                    Match(TokenType.CloseBracket);
                    return expression;
            }
            throw new ApplicationException(string.Format("Unexpected token at line {0} column {1}", _currentToken.Line, _currentToken.Column));
        }

        /// <summary>
        /// A string literal with optional filters; anything else goes to Variable, which requires a
        /// Name token.
        /// </summary>
        private ParseTreeNode Value()
        {
            if (_currentToken.TokenType != TokenType.String)
            {
                return Variable();
            }
            ParseTreeNode node = new ParseTreeNode(NodeType.String, _currentToken.Value);
            Match(TokenType.String);
            while (_currentToken.TokenType == TokenType.FilterSeparator)
            {
                node.Children.Add(ParseFilter());
            }
            return node;
        }

        private ParseTreeNode Variable()
        {
            ParseTreeNode node = new ParseTreeNode(NodeType.Variable, _currentToken.Value);
            Match(TokenType.Name);
            // Each FilterSeparator adds another Filter child, so the filters keep their source
            // order.
            while (_currentToken.TokenType == TokenType.FilterSeparator)
            {
                node.Children.Add(ParseFilter());
            }
            return node;
        }

        private ParseTreeNode ParseFilter()
        {
            Match(TokenType.FilterSeparator);
            ParseTreeNode node = new ParseTreeNode(NodeType.Filter, _currentToken.Value);
            Match(TokenType.Name);
            // AddRange enumerates the lazy iterator at once, so its Match calls advance the token
            // before ParseFilter returns.
            node.Children.AddRange(ParseFilterParameters());
            return node;
        }

        private IEnumerable<ParseTreeNode> ParseFilterParameters()
        {
            // Parameters are strings or numbers joined by ParameterSeparator, and both kinds are
            // stored as Parameter nodes. The list ends at the first parameter not followed by a
            // separator, so a filter with no parameters gets no children.
            while (_currentToken.TokenType == TokenType.String || _currentToken.TokenType == TokenType.Number)
            {
                yield return new ParseTreeNode(NodeType.Parameter, _currentToken.Value);
                // The node is yielded before Match, so it has already captured the value of the
                // token that Match then consumes.
                Match(_currentToken.TokenType == TokenType.String ? TokenType.String : TokenType.Number);
                if (_currentToken.TokenType != TokenType.ParameterSeparator) break;
                Match(TokenType.ParameterSeparator);
            }
        }

        /// <summary>
        /// Checks the expected value first and then the type through the other overload, which also
        /// advances.
        /// </summary>
        private void Match(TokenType tokenType, string value)
        {
            if (_currentToken.Value != value)
            {
                throw new ApplicationException(string.Format("Unexpected token value, was {0} when should be {1} at line {2} column {3}",
                _currentToken.Value,
                value,
                _currentToken.Line,
                _currentToken.Column));
            }

            Match(tokenType);
        }

        private void Match(TokenType tokenType)
        {
            // Compares against the enumerator's Current, which is the same token as _currentToken
            // while tokens remain.
            if (_tokens.Current?.TokenType != tokenType)
            {
                throw new ApplicationException(string.Format("Unexpected token type, was {0} when should be {1} at line {2} column {3}",
                    _currentToken.TokenType,
                    tokenType,
                    _currentToken.Line,
                    _currentToken.Column));
            }
            // Setting null at the end of the stream is what stops the loop in Parse.
            _currentToken = _tokens.MoveNext() ? _tokens.Current : null;
        }
    }
}
