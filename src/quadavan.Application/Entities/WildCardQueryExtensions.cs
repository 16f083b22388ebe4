using System;
using System.Linq;
using System.Linq.Expressions;

namespace quadavan.Entities
{
    /// <summary>
    /// How a search key is matched against a text field.
    /// </summary>
    public enum WildCardOperator
    {
        Contains,
        StartsWith,
        EndsWith,
        Equals
    }

    public static class WildCardQueryExtensions
    {
        /// <summary>
        /// When a search key is given: the rows that meet the predicate and whose fields (any of them) match
        /// the key by the operator. Without a search key the query is left as it is.
        /// </summary>
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, Expression<Func<T, bool>> predicate,
            WildCardOperator wildCardOperator, string searchKey, params Expression<Func<T, string>>[] fields)
        {
            if (string.IsNullOrWhiteSpace(searchKey) || fields.Length == 0)
            {
                return query;
            }

            var parameter = predicate.Parameters[0];
            var key = Expression.Constant(searchKey.Trim());
            var method = typeof(string).GetMethod(wildCardOperator.ToString(), new[] { typeof(string) });
            Expression anyField = null;
            foreach (var field in fields)
            {
                var value = new ParameterReplacer(field.Parameters[0], parameter).Visit(field.Body);
                var match = Expression.AndAlso(
                    Expression.NotEqual(value, Expression.Constant(null, typeof(string))),
                    Expression.Call(value, method, key));
                anyField = anyField == null ? match : Expression.OrElse(anyField, match);
            }

            return query.Where(Expression.Lambda<Func<T, bool>>(Expression.AndAlso(predicate.Body, anyField), parameter));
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
