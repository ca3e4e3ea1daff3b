/*
 * Entity Framework Core context mapping the Sample and Result tables; Program registers it scoped
 * and calls EnsureCreated at startup.
 */
using Microsoft.EntityFrameworkCore;
using Model.Models.VitrosModels;

namespace VitrosConsole.Persistence
{
    public class ApplicationDbContext : DbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        {
        }
        public DbSet<Sample> Samples { get; set; }
        public DbSet<Result> Results { get; set; }
    }
}
