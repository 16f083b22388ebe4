using System;
using System.Linq;
using System.Linq.Expressions;

namespace quadavan.Entities
{
    /// <summary>
    /// The text filter of the list screens: an upper-cased filter matched against the upper-cased
    /// text fields of a row, exactly (ExactMatch) or as a part of them.
    /// </summary>
    public static class UpperFilterExtensions
    {
        /// <summary>
        /// A row predicate true when one of the given fields, upper-cased, equals (exactMatch) or
        /// contains the upper-cased filter; a null field matches nothing.
        /// </summary>
        public static Expression<Func<T, bool>> UpperBetweenExcept<T>(this string upperFilter, bool exactMatch,
            params Expression<Func<T, string>>[] fields)
        {
            var row = Expression.Parameter(typeof(T), "row");
            var filter = Expression.Constant(upperFilter ?? string.Empty);
            var toUpper = typeof(string).GetMethod(nameof(string.ToUpper), Type.EmptyTypes);
            var contains = typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) });

            Expression body = Expression.Constant(false);
            foreach (var field in fields)
            {
                var value = new ParameterReplacer(field.Parameters[0], row).Visit(field.Body);
                var upper = Expression.Call(value, toUpper);
                Expression match = exactMatch
                    ? Expression.Equal(upper, filter)
                    : Expression.Call(upper, contains, filter);
                body = Expression.OrElse(body,
                    Expression.AndAlso(Expression.NotEqual(value, Expression.Constant(null, typeof(string))), match));
            }

            return Expression.Lambda<Func<T, bool>>(body, row);
        }

        private sealed class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                return node == _from ? _to : base.VisitParameter(node);
            }
        }
    }
}
