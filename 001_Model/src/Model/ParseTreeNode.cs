/*
 * Holds one node of a parsed template tree: a fixed node type and value, and a child list that the
 * constructor seeds and callers may still extend.
 */
using System.Collections.Generic;

namespace Model
{
    /// <summary>
    /// A node of a parsed template.
    /// </summary>
    public class ParseTreeNode
    {
        public ParseTreeNode(NodeType nodeType = NodeType.Block, dynamic value = null, IEnumerable<ParseTreeNode> children = null)
        {
            NodeType = nodeType;
            Value = value;
            if (children != null)
                Children.AddRange(children);
        }

        public NodeType NodeType { get; }
        public dynamic Value { get; }
        public List<ParseTreeNode> Children { get; } = new List<ParseTreeNode>();
    }
}
