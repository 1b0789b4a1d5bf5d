using System.Linq.Expressions;

namespace NormeTix.Support
{
	public class ExpressionCloner : ExpressionVisitor
	{
		public static readonly ExpressionCloner Default = new ExpressionCloner();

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
			return Expression.Label(node.Type, node.Name);
		}

		protected override Expression VisitParameter(ParameterExpression node)
		{
			return Expression.Parameter(node.Type, node.Name);
		}
	}
}
