/*
 * Builds read-only rule queries on the ABP Entity Framework Core repository. The filtered query is
 * composed on the untracked one, so callers get entities EF Core does not track.
 */
using gardenor.lims.autovalidation.EntityFrameworkCore;
using gardenor.lims.autovalidation.Rule;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using System.Linq;
using System;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using System.Threading.Tasks;
using System.Linq.Dynamic.Core;
using Volo.Abp.Linq;

namespace gardenor.lims.autovalidation.CustomRepositories;

public class RuleRepository
    : EfCoreRepository<autovalidationDbContext, RuleEntity, Guid>, IRuleRepository
{
    public RuleRepository(IDbContextProvider<autovalidationDbContext> dbContextProvider)
        : base(dbContextProvider)
    {

    }

    public async Task<IQueryable<RuleEntity>> GetQueryableAsNoTrackingAsync()
    {
        // AsNoTracking leaves results untracked, so edits to them are not saved through this
        // context; use the tracked queryable for updates.
        return (await GetQueryableAsync().ConfigureAwait(false)).AsNoTracking();
    }

    public async Task<IQueryable<RuleEntity>> CreateFilteredQueryAsync(
        string name,
        string[]? affectedTests,
        bool? isActive
    )
    {
        // Each WhereIf adds its filter only when its condition holds, so a blank name, null or
        // empty tests, or a null isActive leaves the query unfiltered. For example, name "  Hem "
        // becomes "hem" and matches "Hemoglobin check".
        return (await GetQueryableAsNoTrackingAsync().ConfigureAwait(false))
            .WhereIf(
                !string.IsNullOrWhiteSpace(name),
                x => x.Name.ToLower().Trim().Contains(name.ToLower().Trim())
            )
            .WhereIf(
                affectedTests != null && affectedTests.Length > 0,
                x => x.AffectedTests!.Any(y => affectedTests!.Contains(y))
            )
            .WhereIf(isActive.HasValue, x => x.IsActive == isActive);
    }
}
