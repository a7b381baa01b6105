/*
 * Defines the EF Core context for the autovalidation database, exposing tables for instruments,
 * tests, rules, result data and sandbox rows alongside ABP's distributed event inbox and outbox
 * tables. OnModelCreating layers the mappings in a fixed order: ABP's base mapping first, then the
 * module's entity mapping, then the inbox and outbox mappings.
 */
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.DistributedEvents;

namespace gardenor.lims.autovalidation.EntityFrameworkCore;

/// <summary>
/// ABP resolves the connection string registered under "autovalidation" for this context, so the
/// module can use its own database.
/// </summary>
[ConnectionStringName("autovalidation")]
public class autovalidationDbContext :
    AbpDbContext<autovalidationDbContext>,
    IautovalidationDbContext,
    IHasEventInbox,
    IHasEventOutbox
{
    public DbSet<InstrumentEntity> Instruments { get; set; }
    public DbSet<TestEntity> Tests { get; set; }
    public DbSet<RuleEntity> Rules { get; set; }
    public DbSet<ResultDataEntity> ResultData { get; set; }
    public DbSet<IncomingEventRecord> IncomingEvents { get; set; }
    public DbSet<OutgoingEventRecord> OutgoingEvents { get; set; }
    public DbSet<SandBoxEntity> SandBox { get; set; }

    public autovalidationDbContext(DbContextOptions<autovalidationDbContext> options)
        : base(options)
    {

    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Runs first so ABP's own conventions exist before the module's mappings build on them.
        base.OnModelCreating(builder);

        builder.Configureautovalidation();
        // These two calls map the IncomingEvents and OutgoingEvents sets that the inbox and outbox
        // interfaces require.
        builder.ConfigureEventInbox();
        builder.ConfigureEventOutbox();
    }
}
