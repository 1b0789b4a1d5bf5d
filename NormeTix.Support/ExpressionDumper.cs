/*
 * Renders an expression tree as an indented outline of node type names, one per line. It overrides
 * Visit so that each node the base visitor walks is written before its children, indented four
 * spaces per depth level. The text builds up in one builder per instance, so a second Dump on the
 * same dumper returns the earlier text followed by the new text.
 */
using System;
using System.Linq.Expressions;
using System.Text;

namespace NormeTix.Support
{
    internal class ExpressionDumper : ExpressionVisitor
    {
        private int indentDepth;
        private readonly StringBuilder builder = new StringBuilder();

        static Type FindPublicType(Type type)
        {
            // Walks up to the first public base type so that non-public node subclasses show under
            // a public name. Object is public, so the loop always ends.
            while (!type.IsPublic)
            {
                type = type.BaseType;
            }

            return type;
        }

        public static string GetExpressionInfo(Expression node)
        {
            if (node == null)
                return "(null)";

            return FindPublicType(node.GetType()).GetDisplayName(TypeDisplayNameFlags.NameOnly, '<', '>');
        }

        public string Dump(Expression node)
        {
            lock (this.builder)
            {
                this.Visit(node);

                return this.builder.ToString();
            }
        }

        public override Expression Visit(Expression node)
        {
            lock (this.builder)
            {
                if (this.indentDepth > 0)
                {
                    this.builder.Append(' ', this.indentDepth * 4);
                }

                var info = GetExpressionInfo(node);
                // Node names that contain line breaks are split and rejoined with the current
                // indent, so every line of a name stays aligned.
                this.builder.AppendLine(string.Join(Environment.NewLine + new string(' ', this.indentDepth * 4), info.Split(new string[] { Environment.NewLine, "\n", "\r" }, StringSplitOptions.None)));
                try
                {
                    // Depth is raised before the base visit recurses into the children and is
                    // restored in finally, even if visiting throws.
                    this.indentDepth++;
                    return base.Visit(node);
                }
                finally
                {
                    this.indentDepth--;
                }
            }
        }
    }
}
