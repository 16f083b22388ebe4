using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    /// <summary>
    /// Turns rows of a DTO into rows of a DTO derived from it (DeviceDto into DeviceControlDto): every
    /// readable and writable property of the base is copied, the derived type's own ones keep their
    /// defaults. The query form stays a query (one member-init projection), so it still runs in SQL.
    /// </summary>
    public static class DerivedDtoExtensions
    {
        public static IQueryable<TDerived> ToDerived<TDerived>(this IQueryable<DeviceDto> query)
            where TDerived : DeviceDto, new()
        {
            return query.Select(Projection<DeviceDto, TDerived>.Expression);
        }

        public static PagedResultDto<TDerived> ToDerived<TDerived>(this PagedResultDto<DeviceDto> page)
            where TDerived : DeviceDto, new()
        {
            var items = page.Items?.Select(Projection<DeviceDto, TDerived>.Compiled).ToList() ?? new List<TDerived>();
            return new PagedResultDto<TDerived>(page.TotalCount, items);
        }

        private static class Projection<TBase, TDerived> where TDerived : TBase, new()
        {
            public static readonly Expression<Func<TBase, TDerived>> Expression = Build();
            public static readonly Func<TBase, TDerived> Compiled = Expression.Compile();

            private static Expression<Func<TBase, TDerived>> Build()
            {
                var source = System.Linq.Expressions.Expression.Parameter(typeof(TBase), "x");
                var bindings = typeof(TBase).GetProperties()
                    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                    .Select(p => (MemberBinding)System.Linq.Expressions.Expression.Bind(
                        typeof(TDerived).GetProperty(p.Name, p.PropertyType),
                        System.Linq.Expressions.Expression.Property(source, p)));
                var body = System.Linq.Expressions.Expression.MemberInit(System.Linq.Expressions.Expression.New(typeof(TDerived)), bindings);
                return System.Linq.Expressions.Expression.Lambda<Func<TBase, TDerived>>(body, source);
            }
        }
    }
}
