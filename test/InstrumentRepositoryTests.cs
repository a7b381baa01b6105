/*
 * Tests the instrument repository against seeded instruments, tests and the links between them,
 * each test opening its own unit of work. Entities are seeded first, and their generated Ids then
 * build the links and the expected values. Glab ids select instruments and links, while Ids drive
 * the autocomplete, update, delete and query calls.
 */
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace gardenor.lims.autovalidation.Tests;

public class InstrumentRepositoryTests : AutovalidationTestBase
{
    /// <summary>
    /// Shared seed data: Glab instrument ids 10 and 11, Glab test ids 20 to 22. Each Id is read
    /// only after the entity has been seeded.
    /// </summary>
    private readonly InstrumentEntity _cobas = new() { GlabInstrumentId = 10, Name = "Cobas 6000" };
    private readonly InstrumentEntity _architect = new() { GlabInstrumentId = 11, Name = "Architect" };
    private readonly TestEntity _glucose = new() { GlabTestId = 20, Name = "Glucose" };
    private readonly TestEntity _urea = new() { GlabTestId = 21, Name = "Urea" };
    private readonly TestEntity _glutamate = new() { GlabTestId = 22, Name = "Glutamate" };

    private IInstrumentRepository Repository => GetRequiredService<IInstrumentRepository>();

    /// <summary>
    /// Links Cobas to Glucose, with every optional field set, and to Urea. Architect and Glutamate
    /// stay unlinked.
    /// </summary>
    private async Task SeedCobasWithGlucoseAndUreaAsync()
    {
        await SeedAsync(_cobas, _architect, _glucose, _urea, _glutamate);
        // Runs after the first seed so that _cobas.Id and the test Ids already hold their stored
        // values.
        await SeedAsync(
            new TestInstrumentEntity { InstrumentId = _cobas.Id, TestId = _glucose.Id, IsActive = true, AVActive = true, QCActive = true, LinearityMin = 1, LinearityMax = 5, FlagsCheck = "H" },
            new TestInstrumentEntity { InstrumentId = _cobas.Id, TestId = _urea.Id, IsActive = true });
    }

    [Fact]
    public async Task Instrument_is_found_by_its_glab_id_and_an_unknown_id_gives_null()
    {
        await SeedAsync(_cobas);

        using var unitOfWork = BeginUnitOfWork();
        // 10 is Cobas's Glab id. No instrument is seeded with 12 in this test.
        Assert.Equal(_cobas.Id, await Repository.GetInstrumentGuidIdByGlabInstrumentIdAsync(10));
        Assert.Equal("Cobas 6000", (await Repository.GetInstrumentByGlabInstrumentIdAsync(10)).Name);
        Assert.Null(await Repository.GetInstrumentGuidIdByGlabInstrumentIdAsync(12));
        Assert.Null(await Repository.GetInstrumentByGlabInstrumentIdAsync(12));
    }

    [Fact]
    public async Task Autocomplete_matches_a_trimmed_case_insensitive_part_of_the_name_and_a_blank_term_all()
    {
        await SeedAsync(_cobas, _architect);

        using var unitOfWork = BeginUnitOfWork();
        // " COB " is trimmed and matched without regard to case, so it finds "Cobas 6000" but not
        // "Architect".
        var (instruments, count) = await Repository.GetInstrumentsEntitiesForAutoComplete(" COB ");
        Assert.Equal("Cobas 6000", Assert.Single(instruments).Name);
        Assert.Equal(1, count);
        Assert.Equal(2, (await Repository.GetInstrumentsEntitiesForAutoComplete(" ")).Count);
    }

    [Fact]
    public async Task Test_autocomplete_gives_the_linked_tests_and_every_test_for_an_instrument_without_links()
    {
        await SeedCobasWithGlucoseAndUreaAsync();

        using var unitOfWork = BeginUnitOfWork();
        // Glutamate also contains "GLU", but it is not linked to Cobas, so only Glucose comes
        // back.
        var (tests, count) = await Repository.GetInstrumentTestEntitiesForAutocomplete(_cobas.Id, "GLU");
        Assert.Equal("Glucose", Assert.Single(tests).Name);
        Assert.Equal(1, count);
        // Architect has no links, so all three seeded tests are offered.
        Assert.Equal(3, (await Repository.GetInstrumentTestEntitiesForAutocomplete(_architect.Id, null)).Count);
    }

    [Fact]
    public async Task Link_is_found_by_glab_ids_and_updated_in_every_field()
    {
        await SeedCobasWithGlucoseAndUreaAsync();

        using (var unitOfWork = BeginUnitOfWork())
        {
            Assert.True(await Repository.IsExistTestInstrument(_cobas.Id, _glucose.Id));
            Assert.False(await Repository.IsExistTestInstrument(_cobas.Id, _glutamate.Id));
            // 10 and 20 are the Glab ids of Cobas and Glucose.
            Assert.Equal("H", (await Repository.GetTestInstrumentEntityByGlabTestIdAndGlabInstrumentIdAsync(10, 20)).FlagsCheck);
            Assert.Null(await Repository.GetTestInstrumentEntityByGlabTestIdAndGlabInstrumentIdAsync(10, 22));
            // The arguments map in order to IsActive, AVActive, QCActive, LinearityMin,
            // LinearityMax and FlagsCheck. A null overwrites the seeded value instead of keeping
            // it.
            await Repository.UpdateTestInstrumentEntity(_cobas.Id, _glucose.Id, false, null, false, null, 9, null);
            // Updating a link that does not exist returns null.
            Assert.Null(await Repository.UpdateTestInstrumentEntity(_cobas.Id, _glutamate.Id, true, null, null, null, null, null));
        }

        using (var unitOfWork = BeginUnitOfWork())
        {
            var link = await (await Repository.GetTestInstrumentEntitiesQueryableAsync(_cobas.Id)).SingleAsync(x => x.TestId == _glucose.Id);
            // AVActive was true, LinearityMin was 1 and FlagsCheck was "H", so each of them now
            // reading null shows that every field was written.
            Assert.Equivalent(new { IsActive = false, AVActive = (bool?)null, QCActive = (bool?)false, LinearityMin = (float?)null, LinearityMax = (float?)9, FlagsCheck = (string)null }, link);
        }
    }

    [Fact]
    public async Task Deleted_link_is_gone_and_deleting_it_again_or_a_link_never_made_still_succeeds()
    {
        await SeedCobasWithGlucoseAndUreaAsync();

        using (var unitOfWork = BeginUnitOfWork())
        {
            Assert.True(await Repository.DeleteTestInstrumentAsync(_cobas.Id, _glucose.Id));
            // Once Glucose is removed, only the Urea link remains in the query.
            Assert.Equal(_urea.Id, (await (await Repository.GetTestInstrumentEntitiesQueryableAsync(_cobas.Id)).SingleAsync()).TestId);
            Assert.False(await Repository.IsExistTestInstrument(_cobas.Id, _glucose.Id));
        }

        // The link is only marked deleted, and the delete looks past that mark.
        using (var unitOfWork = BeginUnitOfWork())
        {
            Assert.True(await Repository.DeleteTestInstrumentAsync(_cobas.Id, _glucose.Id));
            // Glutamate was never linked to Cobas, yet the delete still reports success.
            Assert.True(await Repository.DeleteTestInstrumentAsync(_cobas.Id, _glutamate.Id));
        }
    }

    [Fact]
    public async Task Instruments_are_read_paged_with_details_and_updated_when_the_unit_of_work_completes()
    {
        await SeedCobasWithGlucoseAndUreaAsync();
        // Adds a third instrument with no links, making three names to sort.
        await SeedAsync(new InstrumentEntity { GlabInstrumentId = 12, Name = "Vitros" });

        using (var unitOfWork = BeginUnitOfWork())
        {
            // Sorted by name in descending order: Vitros, Cobas 6000, Architect. Skipping 1 and
            // taking 1 leaves Cobas 6000.
            Assert.Equal("Cobas 6000", Assert.Single(await Repository.GetPagedListAsync(1, 1, "Name desc")).Name);
            var withLinks = await Repository.WithDetailsAsNoTrackingAsync(x => x.TestInstrumentCollection);
            // The details load the two seeded links of Cobas.
            Assert.Equal(2, (await withLinks.SingleAsync(x => x.Id == _cobas.Id)).TestInstrumentCollection.Count);

            var architect = await Repository.GetAsync(_architect.Id);
            Assert.Equal("Architect", architect.Name);
            architect.Name = "Alinity";
            await Repository.UpdateAsync(architect);
            // The rename is checked after completion, in a separate unit of work.
            await unitOfWork.CompleteAsync();
        }

        using (var unitOfWork = BeginUnitOfWork())
        {
            Assert.Equal("Alinity", (await Repository.GetAsync(_architect.Id)).Name);
        }
    }
}
