/*
 * Writes a parsed list of samples to the database in one bulk insert through the injected context.
 */
using EFCore.BulkExtensions;
using Model.Models.VitrosModels;
using System.Collections.Generic;

namespace VitrosConsole.Persistence
{
    public class PersistenceService
    {
        private readonly ApplicationDbContext _dbContext;

        public PersistenceService(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public void Save(List<Sample> samples)
        {
            // IncludeGraph makes the insert also write entities reachable through each sample's
            // navigation properties, not only the Sample rows.
            _dbContext.BulkInsert(samples, b => b.IncludeGraph= true);
        }
    }
}
