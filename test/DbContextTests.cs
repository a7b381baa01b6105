/*
 * Checks the EF Core model against the PostgreSQL test database. Result and sandbox rows must
 * resolve their test and instrument through the Glab ids, not Guid keys. Event inbox and outbox
 * records must round-trip, and the design-time factory must reach the same test database. Seeding
 * runs in completed units of work of its own, and reads run in a new one.
 */
using gardenor.lims.autovalidation.EntityFrameworkCore;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.Test;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore.DistributedEvents;
using Xunit;

namespace gardenor.lims.autovalidation.Tests;

public class DbContextTests : AutovalidationTestBase
{
    [Fact]
    public async Task Results_and_sandbox_entries_load_their_test_and_instrument_through_the_glab_ids()
    {
        // TestId 20 and InstrumentId 10 are the GlabTestId and GlabInstrumentId of the rows seeded
        // next, not their Guid Ids.
        var result = new ResultDataEntity { VisitId = 1, SampleId = 2, ResultId = 3, TestId = 20, InstrumentId = 10 };
        var sandBox = new SandBoxEntity { VisitId = 1, SampleId = 2, ResultId = 3, TestId = 20, InstrumentId = 10 };
        await SeedAsync(new InstrumentEntity { GlabInstrumentId = 10, Name = "Cobas 6000" }, new TestEntity { GlabTestId = 20, Name = "Glucose" });
        // This runs in a second unit of work, after the instrument and test rows are already
        // saved.
        await SeedAsync(result, sandBox);

        // A fresh unit of work gives a fresh DbContext with nothing tracked, so Test and
        // Instrument are filled only if GetAsync, with its default includeDetails of true, loads
        // them.
        using var unitOfWork = BeginUnitOfWork();
        var loadedResult = await GetRequiredService<IRepository<ResultDataEntity, Guid>>().GetAsync(result.Id);
        Assert.Equal(("Glucose", "Cobas 6000"), (loadedResult.Test.Name, loadedResult.Instrument.Name));
        var loadedSandBox = await GetRequiredService<IRepository<SandBoxEntity, Guid>>().GetAsync(sandBox.Id);
        Assert.Equal(("Glucose", "Cobas 6000"), (loadedSandBox.Test.Name, loadedSandBox.Instrument.Name));
    }

    [Fact]
    public async Task Inbox_and_outbox_records_are_stored()
    {
        await SeedAsync(new IncomingEventRecord { EventName = "ResultReceived", EventData = [1] }, new OutgoingEventRecord { EventName = "ResultValidated", EventData = [2] });

        await InUnitOfWorkAsync(async dbContext =>
        {
            // SingleAsync throws unless exactly one record is stored. This holds because the
            // schema was recreated empty for this test.
            Assert.Equal("ResultReceived", (await dbContext.IncomingEvents.SingleAsync()).EventName);
            Assert.Equal("ResultValidated", (await dbContext.OutgoingEvents.SingleAsync()).EventName);
        });
    }

    [Fact]
    public async Task Design_time_factory_connects_to_the_database_that_the_environment_names()
    {
        // The assertions hold only if the factory reads the ConnectionStrings__autovalidation
        // value that InitializeAsync set for this process, since no application configuration is
        // involved here.
        using var dbContext = new autovalidationEntityFrameworkCoreDbContextFactory().CreateDbContext([]);

        Assert.Equal("autovalidation_test", dbContext.Database.GetDbConnection().Database);
        Assert.True(await dbContext.Database.CanConnectAsync());
    }
}
