// Stand-in for the EFCore.BulkExtensions package, which the NuGet registry here does not serve.
// It has only the members that the service calls, and hands the rows to EF Core's own SaveChanges.
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;

namespace EFCore.BulkExtensions
{
    public class BulkConfig
    {
        /// <summary>
        /// Also inserts the entities reachable from each row, not only the rows themselves.
        /// </summary>
        public bool IncludeGraph { get; set; }
    }

    public static class DbContextBulkExtensions
    {
        public static void BulkInsert<T>(this DbContext context, IList<T> entities, Action<BulkConfig> bulkAction = null) where T : class
        {
            var bulkConfig = new BulkConfig();
            bulkAction?.Invoke(bulkConfig);
            bool autoDetectChanges = context.ChangeTracker.AutoDetectChangesEnabled;
            try
            {
                if (bulkConfig.IncludeGraph)
                {
                    context.AddRange(entities);
                }
                else
                {
                    // Marks only the given rows, and keeps SaveChanges from finding their
                    // related entities.
                    context.ChangeTracker.AutoDetectChangesEnabled = false;
                    foreach (T entity in entities)
                    {
                        context.Entry(entity).State = EntityState.Added;
                    }
                }
                context.SaveChanges();
            }
            finally
            {
                context.ChangeTracker.AutoDetectChangesEnabled = autoDetectChanges;
            }
        }
    }
}
