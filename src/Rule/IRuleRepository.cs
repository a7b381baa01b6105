/*
 * Rule repository with an untracked query, and a query filtered by name, affected tests and active
 * state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace gardenor.lims.autovalidation.Rule;

public interface IRuleRepository : IRepository<RuleEntity, Guid>
{
    Task<IQueryable<RuleEntity>> GetQueryableAsNoTrackingAsync();

    Task<IQueryable<RuleEntity>> CreateFilteredQueryAsync(string name, string[]? affectedTests, bool? isActive);
}
