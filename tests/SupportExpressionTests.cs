/*
 * Tests for the expression-tree helpers: Clone builds a separate but equivalent tree,
 * ToDebugString prints one node type per line indented by depth, and GenerateCode writes C#
 * statements that rebuild a tree through the Expression factory methods. Each test starts from a
 * small lambda or constant and checks either compiled behaviour or exact text.
 */
using System;
using System.Linq.Expressions;
using NormeTix.Support;
using Xunit;

namespace NormeTix.Tests
{
    public class SupportExpressionTests
    {
        [Fact]
        public void CloneGivesAnEquivalentLambdaThatCompiles()
        {
            Expression<Func<int, int>> expression = x => x + 1;

            var clone = expression.Clone();

            Assert.NotSame(expression, clone);
            // The parameter is new too, so the clone shares no nodes with the source while its
            // body still binds to its own parameter.
            Assert.NotSame(expression.Parameters[0], clone.Parameters[0]);
            Assert.Equal(expression.ToString(), clone.ToString());
            Assert.Equal(2, clone.Compile()(1));
            Assert.Null(((Expression)null).Clone());

            // Block variables start at 0; the loop increments until counter exceeds 2 and breaks
            // with 3, so the clone must keep variable and label consistent to compile and return
            // 3.
            var counter = Expression.Variable(typeof(int), "counter");
            var done = Expression.Label(typeof(int), "done");
            var loop = Expression.Lambda<Func<int>>(Expression.Block(new[] { counter },
                Expression.Loop(Expression.IfThenElse(Expression.GreaterThan(counter, Expression.Constant(2)), Expression.Break(done, counter), Expression.PostIncrementAssign(counter)), done)));
            Assert.Equal(3, loop.Clone().Compile()());
        }

        [Fact]
        public void ToDebugStringIndentsTheTree()
        {
            Expression<Func<int, int>> expression = x => x + 1;
            var lines = expression.ToDebugString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // The lambda's body is listed before its parameters, and each level adds four spaces.
            Assert.Equal(new[] { "Expression<Func<Int32, Int32>>", "    BinaryExpression", "        ParameterExpression", "        ConstantExpression", "    ParameterExpression" }, lines);
            Assert.Equal("(null)", ((Expression)null).ToDebugString());
        }

        [Fact]
        public void GenerateCodeWritesTheStatementsThatBuildTheTree()
        {
            Expression<Func<int, int>> expression = x => x + 1;

            var code = expression.GenerateCode();

            Assert.Contains("System.Linq.Expressions.ParameterExpression x = System.Linq.Expressions.Expression.Parameter(typeof(int), \"x\");", code);
            Assert.Contains("expression = System.Linq.Expressions.Expression.Lambda<System.Func<int, int>>(System.Linq.Expressions.Expression.MakeBinary(System.Linq.Expressions.ExpressionType.Add, x, System.Linq.Expressions.Expression.Constant(1), false, null), x);", code);

            Expression<Func<DateTime, bool>> statics = d => Math.Abs(d.Day) > DateTime.MinValue.Day;
            code = statics.GenerateCode();

            // Static members are generated with a null instance or from typeof rather than from an
            // object.
            Assert.Contains("Expression.Call(null, typeof(System.Math).GetMethod(\"Abs\"", code);
            Assert.Contains("Expression.Field(typeof(System.DateTime), \"MinValue\")", code);
            Assert.Contains("Expression.Constant(System.DayOfWeek.Sunday)", Expression.Constant(DayOfWeek.Sunday).GenerateCode());
            // A DateTime constant is written as a ticks-and-kind constructor, so generated code
            // restores the exact value.
            Assert.Contains("Expression.Constant(new System.DateTime(637135200000000000, System.DateTimeKind.Unspecified))", Expression.Constant(new DateTime(2020, 1, 2)).GenerateCode());
        }
    }
}
