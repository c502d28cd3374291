/*
 * Compiles boolean expression trees into delegates and evaluates them, storing each compiled
 * delegate in a caller-supplied MemoryCache under the expression object so later checks skip
 * compilation. The parameterless overload compiles the condition unchanged. The generic overload
 * first rewrites the condition so that member chains on a captured variable, and any parameters,
 * refer to one new TArgs parameter, then calls it with the given args. Cache writes use the
 * options passed to the constructor.
 */
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace TelreRex.Enterprise.Expressions
{
    public class ExpressionsChecker
    {
        protected ExpressionsChecker(MemoryCacheEntryOptions cacheEntryOptions) 
        {
            this.CacheEntryOptions = cacheEntryOptions;
        }

        private MemoryCacheEntryOptions CacheEntryOptions { get; }

        protected bool Check(
            Expression conditionExpression,
            MemoryCache cache)
        {
            // A missing entry or a cached null both lead to compiling and storing a fresh
            // delegate.
            if (!cache
                .TryGetValue(conditionExpression, out Func<bool> func)
                || func == null)
            {
               // Lambda<Func<bool>> requires the condition to be bool-typed.
               func = Expression.Lambda<Func<bool>>(conditionExpression).Compile();
                cache.Set(conditionExpression, func, CacheEntryOptions);
            }

            return func();
        }

        protected bool Check<TArgs>(
            Expression conditionExpression,
            TArgs args,
            MemoryCache cache)
        {
            if (!cache
                .TryGetValue(conditionExpression, out Func<TArgs, bool> func)
                || func == null)
            {
                func = BuildLambdaExpression<TArgs>(conditionExpression).Compile();

                cache.Set(conditionExpression, func, CacheEntryOptions);
            }

            return func(args);
        }

        private static Expression<Func<TArgs, bool>> BuildLambdaExpression<TArgs>(Expression condition)
        {
            var parameter = Expression
                .Parameter(
                    typeof(TArgs),
                    "args");

            var rebindedBody = new RebindParameterVisitor(parameter)
                .Visit(condition);

            return Expression
                .Lambda<Func<TArgs, bool>>(
                    rebindedBody, 
                    parameter);
        }

        private sealed class RebindParameterVisitor : ExpressionVisitor
        {
            private ParameterExpression parameter;

            public RebindParameterVisitor(ParameterExpression newParameter) {
                parameter = newParameter;
            }

            /// <summary>
            /// Example: for the closure access closure.args.Foo.Bar, the loop collects Bar, then
            /// Foo, and stops because args sits directly on the closure constant, so the result is
            /// parameter.Foo.Bar. Dotted member names are split and reversed to keep the
            /// outermost-first order.
            /// </summary>
            protected override Expression VisitMember(MemberExpression node)
            {
                var properties = new List<string>();
                Expression current = node;
                while (current is MemberExpression member)
                {
                    properties.AddRange(member.Member
                        .Name
                        .Split(".")
                        .Reverse());
                    current = member.Expression;
                    if (current is MemberExpression inner && inner.Expression is ConstantExpression)
                    {
                        break;
                    }
                }

                return Property(properties.ToArray());
            }

            /// <summary>
            /// Recursion builds from the last (innermost) name outward, resolving each name on the
            /// expression built so far, so a property that TArgs lacks makes Expression.Property
            /// throw.
            /// </summary>
            private Expression Property(ArraySegment<string> properties)
            {
                if (properties.Count <= 1)
                {
                    return Expression
                        .Property(parameter, properties[0]);
                }

                return Expression
                    .Property(
                        Property(
                            properties[1..^0]),
                        properties[0]);
            }

            protected override Expression VisitParameter(ParameterExpression node) => parameter;
        }
    }
}
