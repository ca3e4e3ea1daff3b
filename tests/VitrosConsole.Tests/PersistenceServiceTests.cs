/*
 * Checks that PersistenceService.Save stores each sample together with its results. The samples
 * are written through one context, and that context is disposed before a second context on the
 * same in-memory SQLite connection reads them back with their results.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Model.Models.VitrosModels;
using System.Collections.Generic;
using System.Linq;
using VitrosConsole.Persistence;
using Xunit;

namespace VitrosConsole.Tests
{
    public class PersistenceServiceTests
    {
        [Fact]
        public void Save_StoresSamplesWithTheirResults()
        {
            // An in-memory SQLite database lasts only while a connection to it stays open, so both
            // contexts share this one opened connection.
            using var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            var options = new DbContextOptionsBuilder<ApplicationDbContext>().UseSqlite(connection).Options;
            // Disposing the writing context before the read means the read comes from the
            // database, not from entities still tracked in memory.
            using (var dbContext = new ApplicationDbContext(options))
            {
                dbContext.Database.EnsureCreated();
                // Only samples are passed in, so the results can reach the database only through
                // each sample's Results list.
                new PersistenceService(dbContext).Save(new List<Sample>
                {
                    new Sample { BarCodeNumber = "BC1", Results = { new Result { Test = "GLU" }, new Result { Test = "NA" } } },
                    new Sample { BarCodeNumber = "BC2", Results = { new Result { Test = "K" } } },
                });
            }

            using var readContext = new ApplicationDbContext(options);
            var stored = readContext.Samples.Include(s => s.Results).OrderBy(s => s.BarCodeNumber).ToList();
            Assert.Equal(new[] { "BC1", "BC2" }, stored.Select(s => s.BarCodeNumber));
            // The results are sorted by test name because the read order of related rows is not
            // fixed.
            Assert.Equal(new[] { "GLU", "NA" }, stored[0].Results.Select(r => r.Test).OrderBy(t => t));
            Assert.Equal("K", Assert.Single(stored[1].Results).Test);
        }
    }
}
