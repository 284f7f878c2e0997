/*
 * Extension methods that apply ordering, paging and limits to a SqlSugar query only when a
 * condition holds. Each returns the query passed in, or the query with the clause added, so calls
 * can be chained. Ordering comes from a dictionary of columns or member expressions paired with a
 * flag. The flag true means descending and false ascending. Take and Skip take a condition plus a
 * count, and a count of zero or less is ignored.
 */
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Dalrafen.Abp.SqlSugarCore
{
    public static class SqlSugarDbContextExtensions
    {
        /// <summary>
        /// 多条件排序
        /// new Dictionary<string, bool>
        //{
        //    { "min_lon", false },
        //    { "IsFull", true },
        //    { "IsClosed", false },
        //    { "IsNav", false }
        //}
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="this"></param>
        /// <param name="orderBySortDictionary"></param>
        /// <returns></returns>
        public static ISugarQueryable<T> OrderByIF<T>(this ISugarQueryable<T> @this, Dictionary<string, bool> orderBySortDictionary)
        {
            // Builds one ORDER BY text from the entries in dictionary order. For example, {"Name",
            // true} and {"Id", false} give " Name DESC , Id ASC ". A null or empty dictionary
            // makes the condition false, and the ?? fallback keeps string.Join from receiving
            // null.
            @this = @this.OrderByIF(orderBySortDictionary is { Count: > 0 },
                string.Join(
                    ",",
                    orderBySortDictionary?.Select(x => $" {x.Key} {(x.Value ? "DESC" : "ASC")} ") ?? Enumerable.Empty<string>()
                )
            );
            return @this;
        }

        /// <summary>
        /// 多条件排序
        /// new Dictionary<string, bool>
        //{
        //    { x=>x.DeviceCode, false },
        //    { x=>x.RegionCode, true },
        //    { x=>x.UnitCode, false },
        //    { x=>x.Name, false }
        //}
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="this"></param>
        /// <param name="orderByExpressionDictionary"></param>
        /// <returns></returns>
        public static ISugarQueryable<T> OrderByIF<T>(
            this ISugarQueryable<T> @this, Dictionary<Expression<Func<T, object>>, bool> orderByExpressionDictionary)
        {
            // A null or empty dictionary returns the query unchanged. Otherwise each entry adds
            // one ordering in enumeration order, so the first entry is the primary sort key.
            if (orderByExpressionDictionary != null && orderByExpressionDictionary.Any())
            {
                foreach (var item in orderByExpressionDictionary)
                {
                    @this = @this.OrderBy(item.Key, item.Value ? OrderByType.Desc : OrderByType.Asc);
                }
            }
            return @this;
        }
        /// <summary>
        /// The condition expression is compiled and run on every call, and a null expression counts
        /// as false. When the condition holds, the dictionary must be non-null because it is
        /// enumerated without a check.
        /// </summary>
        public static ISugarQueryable<T> OrderByIF<T>(
            this ISugarQueryable<T> @this, Expression<Func<bool>> whereIF, Dictionary<Expression<Func<T, object>>, bool> orderByExpressionDictionary)
        {
            if (whereIF?.Compile().Invoke() ?? false)
            {
                foreach (var item in orderByExpressionDictionary)
                {
                    @this = @this.OrderBy(item.Key, item.Value ? OrderByType.Desc : OrderByType.Asc);
                }
            }
            return @this;
        }
        /// <summary>
        /// Same as the expression-condition overload, but takes a plain bool. The dictionary must
        /// be non-null whenever whereIF is true.
        /// </summary>
        public static ISugarQueryable<T> OrderByIF<T>(
            this ISugarQueryable<T> @this, bool whereIF, Dictionary<Expression<Func<T, object>>, bool> orderByExpressionDictionary)
        {
            if (whereIF)
            {
                foreach (var item in orderByExpressionDictionary)
                {
                    @this = @this.OrderBy(item.Key, item.Value ? OrderByType.Desc : OrderByType.Asc);
                }
            }
            return @this;
        }
        /// <summary>
        /// Both the condition and a positive count are needed. For example, a true condition with
        /// count 0 leaves the query without a row limit.
        /// </summary>
        public static ISugarQueryable<T> TakeIF<T>(
            this ISugarQueryable<T> @this, Expression<Func<bool>> whereIF, int count)
        {
            if (whereIF?.Compile().Invoke() ?? false)
            {
                if (count > 0)
                {
                    @this = @this.Take(count);
                }
            }
            return @this;
        }
        public static ISugarQueryable<T> TakeIF<T>(
           this ISugarQueryable<T> @this, bool whereIF, int count)
        {
            if (whereIF)
            {
                if (count > 0)
                {
                    @this = @this.Take(count);
                }
            }
            return @this;
        }
        /// <summary>
        /// Mirrors TakeIF. For example, a count of -5 or 0 skips nothing even when the condition
        /// holds.
        /// </summary>
        public static ISugarQueryable<T> SkipIF<T>(
            this ISugarQueryable<T> @this, Expression<Func<bool>> whereIF, int count)
        {
            if (whereIF?.Compile().Invoke() ?? false)
            {
                if (count > 0)
                {
                    @this = @this.Skip(count);
                }
            }
            return @this;
        }
        public static ISugarQueryable<T> SkipIF<T>(
           this ISugarQueryable<T> @this, bool whereIF, int count)
        {
            if (whereIF)
            {
                if (count > 0)
                {
                    @this = @this.Skip(count);
                }
            }
            return @this;
        }
    }
}
