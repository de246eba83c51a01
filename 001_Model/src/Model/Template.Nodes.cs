/*
 * Renders a parsed template tree against a job context by appending output to a shared
 * StringBuilder. Merge walks a node's children and appends text, variables, strings and PowerShell
 * output. It hands If and For nodes to helpers, which call Merge again on their body nodes.
 * Resolve evaluates condition expressions as dynamic values: literals, variables, short-circuit
 * boolean operators, comparisons and negation.
 */
using System;
using System.Linq;
using System.Text;
using System.Management.Automation;

using Newtonsoft.Json.Linq;

using Model.Actions.Support;

namespace Model
{
    /// <summary>
    ///   A text whose variables, filters and tags are merged with a job's context.
    /// </summary>
    public partial class Template
    {
        /// <summary>
        /// Compares the exact runtime types of both resolved operands, so an int against a double,
        /// or a string against a number, throws instead of being converted.
        /// </summary>
        private void CheckChildrenSameType(ParseTreeNode node, Context context)
        {
            if (Resolve(node.Children[0], context).GetType() != Resolve(node.Children[1], context).GetType())
            {
                throw new ApplicationException("Equality operands must be of the same type.");
            }
        }

        /// <summary>
        /// Returns dynamic, so the operators below are bound to each operand's runtime type;
        /// literal nodes return their stored value unchanged.
        /// </summary>
        private dynamic Resolve(ParseTreeNode node, Context context)
        {
            switch (node.NodeType)
            {
                case NodeType.Boolean:
                case NodeType.String:
                case NodeType.Number:
                    return node.Value;
                case NodeType.Or:
                    // The right operand is resolved only when the left one is false, so a true
                    // left side returns true without evaluating the right.
                    var results = Resolve(node.Children[0], context);
                    if (!results)
                    {
                        results = results || Resolve(node.Children[1], context);
                    }

                    return results;
                case NodeType.And:
                    // Mirrors Or: the right operand is resolved only when the left one is true.
                    results = Resolve(node.Children[0], context);
                    if (results)
                    {
                        results = results && Resolve(node.Children[1], context);
                    }

                    return results;
                case NodeType.Equal:
                    // Each comparison resolves both operands twice, once in the type check and
                    // once for the result, so variable lookups repeat.
                    CheckChildrenSameType(node, context);
                    return Resolve(node.Children[0], context) == Resolve(node.Children[1], context);
                case NodeType.NotEqual:
                    CheckChildrenSameType(node, context);
                    return Resolve(node.Children[0], context) != Resolve(node.Children[1], context);
                case NodeType.GreaterThan:
                    CheckChildrenSameType(node, context);
                    return Resolve(node.Children[0], context) > Resolve(node.Children[1], context);
                case NodeType.GreaterThanEqual:
                    CheckChildrenSameType(node, context);
                    return Resolve(node.Children[0], context) >= Resolve(node.Children[1], context);
                case NodeType.LessThan:
                    CheckChildrenSameType(node, context);
                    return Resolve(node.Children[0], context) < Resolve(node.Children[1], context);
                case NodeType.LessThanEqual:
                    CheckChildrenSameType(node, context);
                    return Resolve(node.Children[0], context) <= Resolve(node.Children[1], context);
                case NodeType.Not:
                    // Not has a single child.
                    return !Resolve(node.Children[0], context);
                case NodeType.Variable:
                    return ResolveVariable(context, node);
                default:
                    // Text, For and If nodes are not expressions and end up here.
                    throw new ApplicationException(String.Format("Unsupported node {0}", node.NodeType));
            }
        }

        /// <summary>
        /// Only the children of the given node are rendered, not the node itself, which is why If
        /// and For pass their body nodes in.
        /// </summary>
        private void Merge(Context context, StringBuilder result, ParseTreeNode node)
        {
            foreach (var child in node.Children)
            {
                switch (child.NodeType)
                {
                    case NodeType.Text:
                        result.Append(child.Value);
                        break;
                    case NodeType.Variable:
                        MergeVariable(context, result, child);
                        break;
                    case NodeType.String:
                        MergeString(result, child);
                        break;
                    case NodeType.For:
                        MergeFor(context, result, child);
                        break;
                    case NodeType.If:
                        MergeIf(context, result, child);
                        break;
                    case NodeType.PowerShell:
                        MergePowerShell(context, result, child);
                        break;
                    default:
                        // Throwing here leaves the output built so far in result.
                        throw new ApplicationException("Unknown node type " + child.NodeType);
                }
            }
        }

        private void MergePowerShell(Context context, StringBuilder result, ParseTreeNode child)
        {
            // The first child holds the script text.
            string content = child.Children[0].Value as string;

            var results = PowerShellExecutor.RunPowerShell(context, content);

            // Each returned object is appended through its string form, with no separator between
            // objects.
            foreach (PSObject obj in results)
            {
                result.Append(obj);
            }
        }

        private void MergeIf(Context context, StringBuilder result, ParseTreeNode child)
        {
            // Child 0 is the condition, child 1 the then-body and an optional child 2 the
            // else-body.
            ParseTreeNode condition = child.Children[0];

            if (Resolve(condition, context))
            {
                Merge(context, result, child.Children[1]);
            }
            else
            {
                // With only two children, a false condition appends nothing.
                if (child.Children.Count >= 3)
                {
                    Merge(context, result, child.Children[2]);
                }
            }
        }

        private void MergeFor(Context context, StringBuilder result, ParseTreeNode child)
        {
            // Child 0 names the loop variable, child 1 names the collection in the context, and
            // child 2 is the body.
            var varName = child.Children[0].Value;
            var variables = context.GetValue(child.Children[1].Value);
            foreach (var variable in variables)
            {
                // A fresh Context is built from the current one for each item, and the loop
                // variable is set on it. The body is merged once per item, so three items append
                // it three times and an empty collection appends nothing.
                var newContext = new Context(context);
                newContext.SetValue(varName, variable);
                Merge(newContext, result, child.Children[2]);
            }
        }
    }
}
