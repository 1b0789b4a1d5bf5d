using System.Collections.Generic;
using System.Linq.Expressions;
using System.Diagnostics;

namespace NormeTix.Support
{
    public static class ExpressionExtensions
    {
        internal static IEnumerable<T> Pop<T>(this Stack<T> stack, int count)
        {
            while (count > 0)
            {
                yield return stack.Pop();
                count--;
            }
        }

        public static T Clone<T>(this T e) where T : Expression
        {
            if (e == null)
                return null;

            return (T)ExpressionCloner.Default.Visit(e);
        }

        [Conditional("DEBUG")]
        public static void Dump(this Expression e)
        {
#if DEBUG
            var s = e.ToDebugString();

            Debug.WriteLine("Dumping expression:");
            Debug.WriteLine(s);
#endif
        }

        public static string ToDebugString(this Expression e)
        {
            if (e == null)
                return "(null)";

            var dumper = new ExpressionDumper();
            return dumper.Dump(e);
        }

        public static string GenerateCode(this Expression e)
        {
            var generator = new ExpressionCodeGenerator();
            return generator.Generate(e);
        }
    }
}
