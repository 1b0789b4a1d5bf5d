/*
 * Deep-copies expression trees. Constants, defaults, debug info, parameters and labels are rebuilt
 * as new nodes, so ExpressionVisitor rebuilds every parent above them. Each parameter or label
 * maps to a single copy through weak tables, so all references to it in the tree stay linked.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace NormeTix.Support
{
	public class ExpressionCloner : ExpressionVisitor
	{
		/// <summary>
		/// This instance is shared, and its tables persist, so cloning the same tree twice through
		/// it reuses the same parameter and label copies.
		/// </summary>
		public static readonly ExpressionCloner Default = new ExpressionCloner();
		private readonly ConditionalWeakTable<ParameterExpression, ParameterExpression> parameters = new ConditionalWeakTable<ParameterExpression, ParameterExpression>();
		private readonly ConditionalWeakTable<LabelTarget, LabelTarget> labels = new ConditionalWeakTable<LabelTarget, LabelTarget>();

		protected override Expression VisitConstant(ConstantExpression node)
		{
			return Expression.Constant(node.Value, node.Type);
		}

		protected override Expression VisitDebugInfo(DebugInfoExpression node)
		{
			return Expression.DebugInfo(node.Document, node.StartLine, node.StartColumn, node.EndLine, node.EndColumn);
		}

		protected override Expression VisitDefault(DefaultExpression node)
		{
			return Expression.Default(node.Type);
		}

		protected override LabelTarget VisitLabelTarget(LabelTarget node)
		{
			return node == null ? null : labels.GetValue(node, l => Expression.Label(l.Type, l.Name));
		}

		protected override Expression VisitParameter(ParameterExpression node)
		{
			return parameters.GetValue(node, p => Expression.Parameter(p.Type, p.Name));
		}
	}
}
