using gardenor.lims.autovalidation.Instrument;
using Xunit;

namespace gardenor.lims.autovalidation.Tests;

public class InstrumentRepositoryTests : AutovalidationTestBase
{
    [Fact]
    public async Task Instrument_is_found_by_its_glab_id_and_an_unknown_id_gives_null()
    {
        var instrument = new InstrumentEntity { GlabInstrumentId = 7, Name = "Cobas 6000" };
        await SeedAsync(instrument);

        using var unitOfWork = BeginUnitOfWork();
        var repository = GetRequiredService<IInstrumentRepository>();
        Assert.Equal(instrument.Id, await repository.GetInstrumentGuidIdByGlabInstrumentIdAsync(7));
        Assert.Equal("Cobas 6000", (await repository.GetInstrumentByGlabInstrumentIdAsync(7)).Name);
        Assert.Null(await repository.GetInstrumentGuidIdByGlabInstrumentIdAsync(8));
        Assert.Null(await repository.GetInstrumentByGlabInstrumentIdAsync(8));
    }
}
