/*
 * Checks that the rule repository's filtered query narrows by name text, by overlap with affected
 * tests and by the active flag.
 */
using gardenor.lims.autovalidation.Rule;
using Xunit;

namespace gardenor.lims.autovalidation.Tests;

public class RuleRepositoryTests : AutovalidationTestBase
{
    [Fact]
    public async Task Rules_are_filtered_by_name_affected_tests_and_active_flag_and_unfiltered_when_nothing_is_set()
    {
        await SeedAsync(
            new RuleEntity { Name = "XABCY", AffectedTests = ["GLU", "URE"], IsActive = true },
            new RuleEntity { Name = "Delta check", AffectedTests = ["CRE"], IsActive = false });

        using var unitOfWork = BeginUnitOfWork();
        var repository = GetRequiredService<IRuleRepository>();
        // " abc " is trimmed and matched without regard to case inside "XABCY".
        Assert.Equal("XABCY", Assert.Single(await repository.CreateFilteredQueryAsync(" abc ", null, null)).Name);
        // Only one requested code needs to match: "URE" is shared, while "NA" matches nothing.
        Assert.Equal("XABCY", Assert.Single(await repository.CreateFilteredQueryAsync(null, ["URE", "NA"], null)).Name);
        Assert.Equal("Delta check", Assert.Single(await repository.CreateFilteredQueryAsync(null, null, false)).Name);
        // A blank name, an empty list and a null flag each leave the query unfiltered.
        Assert.Equal(2, (await repository.CreateFilteredQueryAsync(" ", [], null)).Count());
    }
}
