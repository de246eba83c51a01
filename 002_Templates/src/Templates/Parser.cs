/*
 * Turns a template string into a tree of TreeNode objects by recursive descent over the tokens
 * from Tokeniser.GetTokens. The loop in Parse handles text, variable output and tags. Tags open
 * and close for and if blocks by pushing and popping a stack of nodes, and text, output and block
 * nodes are added as children of whatever node is on top. Conditions in if tags go through one
 * method per precedence level, from Or down to Term. Every method reads the shared current token
 * and moves forward only through Match, which checks the expected type first.
 */
using System;
using System.Collections.Generic;

namespace Templates {
  public class Parser {
    private readonly string _template;
    private IEnumerator<Token> _tokens;
    /// <summary>
    /// The token being examined. It becomes null once the enumerator is exhausted, which ends the
    /// loop in Parse.
    /// </summary>
    private Token _currentToken;
    /// <summary>
    /// The root is at the bottom. An open for or if leaves two entries, the tag node and its
    /// current Block, so the closing tags pop two.
    /// </summary>
    private readonly Stack<TreeNode> _resultStack = new Stack<TreeNode>();

    /// <summary>
    /// Private because the stack and enumerator are filled during parsing and never reset, so the
    /// static Parse gives each template a fresh instance.
    /// </summary>
    private Parser(string template) {
      _template = template;
    }

    public static TreeNode Parse(string template) {
      Parser parser = new Parser(template);
      return parser.Parse();
    }

    private TreeNode Parse()
    {
      _resultStack.Push(new TreeNode());
      _tokens = Tokeniser.GetTokens(_template, false).GetEnumerator();
      // Primes the current token. An empty token sequence leaves it null, so an empty root is
      // returned.
      _currentToken = _tokens.MoveNext() ? _tokens.Current : null;

      while (_currentToken != null)
      {
        switch (_currentToken.TokenType)
        {
          case TokenType.Text:
            _resultStack.Peek().Children.Add(new TreeNode(NodeType.Text, _currentToken.Value));
            Match(TokenType.Text);
            break;

          case TokenType.Variable:
            // Output is framed by two Variable tokens, one before the value and one after it.
            Match(TokenType.Variable);
            _resultStack.Peek().Children.Add(Value());
            Match(TokenType.Variable);
            break;

          case TokenType.StartTag:
            ParseTag();
            break;

          default:
            throw new ApplicationException(string.Format("Unexpected token  {0} at line {1} column {2}", _currentToken.Value, _currentToken.Line, _currentToken.Column));
        }
      }
      // Returns the top of the stack, which is the root only when every for and if has been
      // closed.
      return _resultStack.Peek();
    }

    private void ParseTag() {
      Match(TokenType.StartTag);
      // The tag name is read before it is consumed, and each case matches it again by value. A
      // name with no case here is still current when Match(EndTag) runs, so it throws.
      string tag = (string)_currentToken.Value;
      switch (tag) {
        case "for":
          // For children in order are the Indexed loop name, the collection Variable with its
          // filters, and the body Block; {% for item in items %} gives For(Indexed item, Variable
          // items, Block).
          TreeNode forNode = new TreeNode(NodeType.For);
          Match(TokenType.Name, "for");
          forNode.Children.Add(new TreeNode(NodeType.Indexed, _currentToken.Value));
          Match(TokenType.Name);
          Match(TokenType.Name, "in");
          forNode.Children.Add(Variable());

          _resultStack.Peek().Children.Add(forNode);
          // Both the For node and its Block are pushed, so the body content lands in the Block.
          _resultStack.Push(forNode);

          TreeNode forBlockNode = new TreeNode(NodeType.Block);
          _resultStack.Peek().Children.Add(forBlockNode);
          _resultStack.Push(forBlockNode);

          break;
        case "endfor":
          Match(TokenType.Name, "endfor");

          // Because of &&, the second Pop runs only when the first popped node was a Block.
          if (_resultStack.Pop().NodeType == NodeType.Block && _resultStack.Pop().NodeType == NodeType.For)
            break;
          throw new ApplicationException(string.Format("endfor tag without for tag at line {0} column {1}", _currentToken.Line, _currentToken.Column));
        case "if":
          Match(TokenType.Name, "if");

          TreeNode ifNode = new TreeNode(NodeType.If);
          _resultStack.Peek().Children.Add(ifNode);
          _resultStack.Push(ifNode);

          // The condition is the If node's first child, so the then-block is second and any else
          // block third.
          ifNode.Children.Add(Expression());

          TreeNode blockNode = new TreeNode(NodeType.Block);
          _resultStack.Peek().Children.Add(blockNode);
          _resultStack.Push(blockNode);

          break;
        case "else":
          Match(TokenType.Name, "else");

          // Pops the then-block but only peeks the If, which stays open so endif can later pop the
          // else block and then the If.
          if (_resultStack.Pop().NodeType != NodeType.Block || _resultStack.Peek().NodeType != NodeType.If)
            throw new ApplicationException(string.Format("else tag without if tag at line {0} column {1}", _currentToken.Line, _currentToken.Column));

          TreeNode elseBlock = new TreeNode(NodeType.Block);
          _resultStack.Peek().Children.Add(elseBlock);
          _resultStack.Push(elseBlock);

          break;
        case "endif":
          Match(TokenType.Name, "endif");

          // Pops the current block, whether then or else, and then the If itself.
          if (_resultStack.Pop().NodeType != NodeType.Block || _resultStack.Pop().NodeType != NodeType.If)
            throw new ApplicationException(string.Format("endif tag without if tag at line {0} column {1}", _currentToken.Line, _currentToken.Column));

          break;
      }
      // Every tag, whatever its name and arguments, must end with an EndTag token.
      Match(TokenType.EndTag);
    }

    private TreeNode Expression() {
      return Or();
    }

    /// <summary>
    /// Lowest precedence. The loop makes chains associate left, so a or b or c becomes Or(Or(a, b),
    /// c).
    /// </summary>
    private TreeNode Or() {
      TreeNode result = And();
      while (_currentToken.TokenType == TokenType.Or) {
        Match(TokenType.Or);
        result = new TreeNode(NodeType.Or, null, new[] { result, And() });
      }
      return result;
    }

    /// <summary>
    /// Binds tighter than or and also associates left: a or b and c becomes Or(a, And(b, c)).
    /// </summary>
    private TreeNode And() {
      TreeNode result = Equality();
      while (_currentToken.TokenType == TokenType.And) {
        Match(TokenType.And);
        result = new TreeNode(NodeType.And, null, new[] { result, Equality() });
      }
      return result;
    }

    /// <summary>
    /// Takes at most one operator, so in a == b == c parsing stops after Equal(a, b), and the
    /// leftover == reaches Match(EndTag) in ParseTag and throws.
    /// </summary>
    private TreeNode Equality() {
      TreeNode result = Relational();
      switch (_currentToken.TokenType) {
        case TokenType.Equal:
          Match(TokenType.Equal);
          return new TreeNode(NodeType.Equal, null, new[] { result, Relational() });
        case TokenType.NotEqual:
          Match(TokenType.NotEqual);
          return new TreeNode(NodeType.NotEqual, null, new[] { result, Relational() });
        default:
          return result;
      }
    }

    /// <summary>
    /// Binds tighter than equality, so a &gt; b == c parses as Equal(GreaterThan(a, b), c). Like
    /// Equality, it takes at most one operator.
    /// </summary>
    private TreeNode Relational() {
      TreeNode result = Not();
      switch (_currentToken.TokenType) {
        case TokenType.GreaterThan:
          Match(TokenType.GreaterThan);
          return new TreeNode(NodeType.GreaterThan, null, new[] { result, Not() });
        case TokenType.LessThan:
          Match(TokenType.LessThan);
          return new TreeNode(NodeType.LessThan, null, new[] { result, Not() });
        case TokenType.GreaterThanEqual:
          Match(TokenType.GreaterThanEqual);
          return new TreeNode(NodeType.GreaterThanEqual, null, new[] { result, Not() });
        case TokenType.LessThanEqual:
          Match(TokenType.LessThanEqual);
          return new TreeNode(NodeType.LessThanEqual, null, new[] { result, Not() });
        default:
          return result;
      }
    }

    /// <summary>
    /// Applies to a single Term, so not a &gt; b becomes GreaterThan(Not(a), b). A second not in a
    /// row reaches Term and throws.
    /// </summary>
    private TreeNode Not() {
      if (_currentToken.TokenType == TokenType.Not) {
        Match(TokenType.Not);
        return new TreeNode(NodeType.Not, null, new[] { Term() });
      }
      return Term();
    }

    private TreeNode Term() {
      switch (_currentToken.TokenType) {
        case TokenType.True:
          Match(TokenType.True);
          return new TreeNode(NodeType.Boolean, true);
        case TokenType.False:
          Match(TokenType.False);
          return new TreeNode(NodeType.Boolean, false);
        case TokenType.Name:
          return Variable();
        case TokenType.String:
          // The value is captured before Match moves past the token.
          TreeNode stringNode = new TreeNode(NodeType.String, _currentToken.Value);
          Match(TokenType.String);
          return stringNode;
        case TokenType.Number:
          TreeNode numberNode = new TreeNode(NodeType.Number, _currentToken.Value);
          Match(TokenType.Number);
          return numberNode;
        case TokenType.OpenBracket:
          Match(TokenType.OpenBracket);
          // A bracketed expression restarts at the lowest precedence level.
          TreeNode result = Expression();
          Match(TokenType.CloseBracket);
          return result;
      }
      throw new ApplicationException(string.Format("Unexpected token at line {0} column {1}", _currentToken.Line, _currentToken.Column));
    }

    /// <summary>
    /// An output value is a string literal or a Variable, and each can have filters chained as
    /// children.
    /// </summary>
    private TreeNode Value() {
      if (_currentToken.TokenType != TokenType.String) {
        return Variable();
      }
      TreeNode node = new TreeNode(NodeType.String, _currentToken.Value);
      Match(TokenType.String);
      while (_currentToken.TokenType == TokenType.FilterSeparator) {
        node.Children.Add(ParseFilter());
      }
      return node;
    }

    private TreeNode Variable() {
      TreeNode node = new TreeNode(NodeType.Variable, _currentToken.Value);
      Match(TokenType.Name);

      while (_currentToken.TokenType == TokenType.FilterSeparator) {
        node.Children.Add(ParseFilter());
      }

      return node;
    }

    /// <summary>
    /// Builds a Filter node named by the token after the separator, with its parameters as
    /// children; | f 'a', 2 gives Filter f with Parameter 'a' and Parameter 2.
    /// </summary>
    private TreeNode ParseFilter() {
      Match(TokenType.FilterSeparator);
      TreeNode node = new TreeNode(NodeType.Filter, _currentToken.Value);
      Match(TokenType.Name);
      // AddRange enumerates the lazy iterator at once, so the parameter tokens are consumed here
      // and not later.
      node.Children.AddRange(ParseFilterParameters());
      return node;
    }

    private IEnumerable<TreeNode> ParseFilterParameters()
    {
      while(_currentToken.TokenType == TokenType.String || _currentToken.TokenType == TokenType.Number)
      {
        // Yields before Match so the node takes the current value; the Match runs when enumeration
        // resumes.
        yield return new TreeNode(NodeType.Parameter, _currentToken.Value);
        Match(_currentToken.TokenType == TokenType.String ? TokenType.String : TokenType.Number);

        // Parameters are split by ParameterSeparator. A separator followed by anything other than
        // a string or number is consumed and ends the list.
        if (_currentToken.TokenType != TokenType.ParameterSeparator)
          break;

        Match(TokenType.ParameterSeparator);
      }
    }

    private void Match(TokenType tokenType, string value) {
      // The value is checked before the type, so a wrong value reports the value message.
      if (_currentToken.Value != value)
        throw new ApplicationException(string.Format("Unexpected token value, was {0} when should be {1} at line {2} column {3}", _currentToken.Value, value, _currentToken.Line, _currentToken.Column));
      Match(tokenType);
    }

    private void Match(TokenType tokenType) {
      // Compares against the enumerator's Current, which is the same token as _currentToken while
      // tokens remain.
      if (_tokens.Current?.TokenType != tokenType)
        throw new ApplicationException(string.Format("Unexpected token type, was {0} when should be {1} at line {2} column {3}", _currentToken.TokenType, tokenType, _currentToken.Line, _currentToken.Column));

      // This is the only place the current token changes, and null marks the end of input.
      _currentToken = _tokens.MoveNext() ? _tokens.Current : null;
    }

  }
}
