/*
 * Declares the EF Core context contract for the autovalidation database, with one set per stored
 * entity. The attribute binds it to the connection string named autovalidation.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.ResultData;
using Volo.Abp.EntityFrameworkCore.DistributedEvents;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.Test;

namespace gardenor.lims.autovalidation.EntityFrameworkCore;

[ConnectionStringName("autovalidation")]
public interface IautovalidationDbContext : IEfCoreDbContext
{
    DbSet<InstrumentEntity> Instruments { get; set; }
    DbSet<TestEntity> Tests { get; set; }
    DbSet<RuleEntity> Rules { get; set; }
    DbSet<ResultDataEntity> ResultData { get; set; }
    /// <summary>
    /// These two sets store the inbox and outbox records that ABP distributed events use, so
    /// received and published events are persisted in this database.
    /// </summary>
    DbSet<IncomingEventRecord> IncomingEvents { get; set; }
    DbSet<OutgoingEventRecord> OutgoingEvents { get; set; }
    DbSet<SandBoxEntity> SandBox { get; set; }
}
