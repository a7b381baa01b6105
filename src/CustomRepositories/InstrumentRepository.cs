/*
 * Reads and changes instruments and their links to tests through Entity Framework Core, building
 * on the ABP EF Core repository. Instruments are found by Guid or by the integer GlabInstrumentId,
 * and a link is a TestInstrumentEntity row keyed by InstrumentId and TestId. Most reads are
 * untracked and return IQueryable objects, so the caller filters, sorts and runs them; the
 * autocomplete methods also count their rows first. Updating a link saves at once, deleting one
 * saves inside a unit of work begun from a new service scope, and UpdateAsync on an instrument
 * leaves saving to the caller.
 */
using gardenor.lims.autovalidation.EntityFrameworkCore;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.TestInstrument;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using gardenor.lims.autovalidation.Test;

namespace gardenor.lims.autovalidation.CustomRepositories
{
    /// <summary>
    /// Repository for InstrumentEntity over autovalidationDbContext that also reads the
    /// TestInstrumentEntity and TestEntity sets of that same context.
    /// </summary>
    public class InstrumentRepository : EfCoreRepository<autovalidationDbContext, InstrumentEntity, Guid>, IInstrumentRepository
    {
        public InstrumentRepository(IDbContextProvider<autovalidationDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        /// <summary>
        /// The includeDetails default here is true, so a caller that omits it asks the base lookup
        /// for details.
        /// </summary>
        public override Task<InstrumentEntity> GetAsync(Guid id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            return base.GetAsync(id, includeDetails, cancellationToken);
        }

        protected virtual IQueryable<TestInstrumentEntity> ApplyTestInstrumentSorting(IQueryable<TestInstrumentEntity> query, string Sorting)
        {
            // A non-blank string is parsed by System.Linq.Dynamic.Core, so "CreationTime desc"
            // orders by that property; null or whitespace falls through to the default order.
            if (!Sorting.IsNullOrWhiteSpace())
            {
                return query.OrderBy(Sorting);
            }
            // With no sorting, the newest links come first.
            return query.OrderByDescending(e => e.CreationTime);
        }

        protected virtual IQueryable<TestInstrumentEntity> ApplyTestInstrumentPaging(IQueryable<TestInstrumentEntity> query, int? Skip, int? Take = 10)
        {
            // Paging applies only when Skip has a value: Skip 20 with the default Take 10 yields
            // rows 21 to 30. With no Skip the query comes back whole.
            if (Skip.HasValue)
            {
                return query.Skip(Skip.Value).Take(Take.Value);
            }
            return query;
        }

        /// <summary>
        /// Tracked query of one instrument's links, so entities read from it can be changed and
        /// saved through this context; nothing runs until the caller enumerates it.
        /// </summary>
        public async Task<IQueryable<TestInstrumentEntity>> GetTestInstrumentEntitiesQueryableAsync(Guid instrumentId)
        {
            var testInstrumentDbSet = (await GetDbContextAsync().ConfigureAwait(false)).Set<TestInstrumentEntity>();
            return testInstrumentDbSet.Where(x => x.InstrumentId == instrumentId);
        }

        /// <summary>
        /// Untracked form of the link query for reads only; IsExistTestInstrument builds on it.
        /// </summary>
        public async Task<IQueryable<TestInstrumentEntity>> GetTestInstrumentEntitiesQueryableAsNoTrackingAsync(Guid instrumentId)
        {
            var testInstrumentDbSet = (await GetDbContextAsync().ConfigureAwait(false)).Set<TestInstrumentEntity>();
            return testInstrumentDbSet.AsNoTracking().Where(x => x.InstrumentId == instrumentId);
        }

        public async Task<Guid?> GetInstrumentGuidIdByGlabInstrumentIdAsync(int glabInstrumentId)
        {
            var instrumentDbSet = (await GetDbContextAsync().ConfigureAwait(false)).Set<InstrumentEntity>();
            var instrumentId = (Guid?)await instrumentDbSet.AsNoTracking().Where(x => x.GlabInstrumentId == glabInstrumentId).Select(o => o.Id)
                .FirstOrDefaultAsync().ConfigureAwait(false);
            // The cast follows the await, so no match arrives as an empty Guid from
            // FirstOrDefaultAsync; that case becomes null here.
            if (!instrumentId.HasValue || instrumentId.Value == default(Guid))
            {
                instrumentId = null;
            }
            return instrumentId;
        }

        public async Task<InstrumentEntity> GetInstrumentByGlabInstrumentIdAsync(int glabInstrumentId)
        {
            var instrumentDbSet = (await GetDbContextAsync().ConfigureAwait(false)).Set<InstrumentEntity>();

            // Returns the untracked instrument, or null when no row has this GlabInstrumentId.
            return await instrumentDbSet.AsNoTracking().FirstOrDefaultAsync(x => x.GlabInstrumentId == glabInstrumentId).ConfigureAwait(false);
        }

        /// <summary>
        /// The instrument id comes first in the parameters, the reverse of the order in the method
        /// name.
        /// </summary>
        public async Task<TestInstrumentEntity> GetTestInstrumentEntityByGlabTestIdAndGlabInstrumentIdAsync(int glabInstrumentId, int glabTestId)
        {
            var dbContext = await GetDbContextAsync().ConfigureAwait(false);
            var instrumentDbSet = await GetDbSetAsync().ConfigureAwait(false);
            var testDbSet = dbContext.Set<TestEntity>();

            // Two untracked queries turn the Glab ids into Guids, and a third finds the link
            // holding both.
            var instrumentId = await instrumentDbSet.AsNoTracking().Where(x => x.GlabInstrumentId == glabInstrumentId).Select(o => o.Id)
                .FirstOrDefaultAsync().ConfigureAwait(false);
            var testId = await testDbSet.AsNoTracking().Where(x => x.GlabTestId == glabTestId).Select(o => o.Id)
                .FirstOrDefaultAsync().ConfigureAwait(false);
            return await dbContext.Set<TestInstrumentEntity>().AsNoTracking().FirstOrDefaultAsync(x => x.TestId == testId && x.InstrumentId == instrumentId).ConfigureAwait(false);
        }

        /// <summary>
        /// AnyAsync sends only a yes or no back from the database, and no link entity is loaded.
        /// </summary>
        public async Task<bool> IsExistTestInstrument(Guid instrumentId, Guid TestId)
        {
            return await (await GetTestInstrumentEntitiesQueryableAsNoTrackingAsync(instrumentId).ConfigureAwait(false)).AnyAsync(o => o.TestId == TestId).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true when, after the work, no link for this pair can be found, which also holds
        /// when none existed beforehand.
        /// </summary>
        public async Task<bool> DeleteTestInstrumentAsync(Guid instrumentId, Guid testId)
        {
            var serviceScopeFactory = LazyServiceProvider.LazyGetRequiredService<IServiceScopeFactory>();
            var dbContext = await GetDbContextAsync().ConfigureAwait(false);
            var testInstrumentDbSet = dbContext.Set<TestInstrumentEntity>();
            using (var scope = serviceScopeFactory.CreateScope())
            {
                using (var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(true))
                {
                    // The soft-delete data filter is disabled from this scope's provider for the
                    // rest of the block.
                    using (scope.ServiceProvider.GetRequiredService<IDataFilter>().Disable<ISoftDelete>())
                    {
                        // The row is read untracked. Remove then attaches it and marks it deleted;
                        // with no such link there is nothing to remove.
                        var testInstrumentEntity = await testInstrumentDbSet.AsNoTracking().FirstOrDefaultAsync(x => x.InstrumentId == instrumentId && x.TestId == testId).ConfigureAwait(false);
                        if (testInstrumentEntity != null)
                        {
                            testInstrumentDbSet.Remove(testInstrumentEntity);
                        }
                        // Changes are saved even when nothing was removed, and then the unit of
                        // work is completed.
                        await dbContext.SaveChangesAsync().ConfigureAwait(false);
                        await uow.CompleteAsync().ConfigureAwait(false);
                    }
                }
            }
            // This check runs after the scope is disposed, on a fresh untracked query.
            return await testInstrumentDbSet.AsNoTracking().AnyAsync(x => x.InstrumentId == instrumentId && x.TestId == testId).ConfigureAwait(false) == false;
        }

        public async Task<(IQueryable<InstrumentEntity> QueryableInstrumentEntities, int Count)> GetInstrumentsEntitiesForAutoComplete(string term)
        {
            var instrumentDbSet = await GetDbSetAsync().ConfigureAwait(false);
            // WhereIf adds the filter only for a non-blank term; both sides are lowered and
            // trimmed, so " ana " matches "Analyzer 2".
            var instrumentEntities = instrumentDbSet.AsNoTracking().WhereIf(!string.IsNullOrWhiteSpace(term),
                x =>
                        x.Name.ToLower().Trim().Contains(term.ToLower().Trim())
                );
            // The count runs now, before the caller pages the returned query, so Count is the
            // total of all matches.
            var Count = await AsyncExecuter.CountAsync(instrumentEntities).ConfigureAwait(false);
            return (instrumentEntities, Count: Count);

        }
        public override Task<List<InstrumentEntity>> GetPagedListAsync(int skipCount, int maxResultCount, string sorting, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            return base.GetPagedListAsync(skipCount, maxResultCount, sorting, includeDetails, cancellationToken);
        }
        /// <summary>
        /// Plain untracked instrument query; WithDetailsAsNoTrackingAsync adds includes to it.
        /// </summary>
        public async Task<IQueryable<InstrumentEntity>> GetInstrumentEntitiesQueryableAsNoTrackingAsync()
        {
            return (await GetDbSetAsync().ConfigureAwait(false)).AsNoTracking();
        }
        public async Task<IQueryable<InstrumentEntity>> WithDetailsAsNoTrackingAsync(params Expression<Func<InstrumentEntity, object>>[] propertySelectors)
        {
            var query = await GetInstrumentEntitiesQueryableAsNoTrackingAsync().ConfigureAwait(false);
            return IncludeDetails(query, propertySelectors);
        }

        private static IQueryable<InstrumentEntity> IncludeDetails(IQueryable<InstrumentEntity> query, Expression<Func<InstrumentEntity, object>>[] propertySelectors)
        {
            // A null or empty selector array leaves the query unchanged; otherwise each selector
            // adds one Include.
            if (!propertySelectors.IsNullOrEmpty())
            {
                foreach (var propertySelector in propertySelectors)
                {
                    query = query.Include(propertySelector);
                }
            }

            return query;
        }
        public async Task<(IQueryable<TestEntity> QueryableTestEntities, int Count)> GetInstrumentTestEntitiesForAutocomplete(Guid instrumentId, string term)
        {
            var dbContext = await GetDbContextAsync().ConfigureAwait(false);
            var testInstrumentDbSet = dbContext.Set<TestInstrumentEntity>();
            // This is a query of test ids, not a list, so it becomes part of the SQL that uses it.
            var testInstrumentIds = testInstrumentDbSet.AsNoTracking()
                .Where(x => x.InstrumentId == instrumentId)
                .Select(o => o.TestId);
            var testDbSet = dbContext.Set<TestEntity>();
            var testEntities = testDbSet.AsNoTracking()
                .WhereIf(testInstrumentIds.Count() > 0, o => testInstrumentIds.Contains(o.Id))
                .WhereIf(!string.IsNullOrWhiteSpace(term), o => o.Name.Trim().ToLower().Contains(term.Trim().ToLower()));

            var Count = await AsyncExecuter.CountAsync(testEntities).ConfigureAwait(false);
            return (testEntities, Count: Count);
        }

        public async Task<TestInstrumentEntity> UpdateTestInstrumentEntity(Guid instrumentId, Guid testId
           , bool IsActive, bool? AVActive, bool? QCActive, float? LinearityMin, float? LinearityMax, string FlagsCheck)
        {
            var dbContext = await GetDbContextAsync().ConfigureAwait(false);
            var testInstrumentDbSet = dbContext.Set<TestInstrumentEntity>();
            // The link is read tracked, so the changes below are saved through this same context.
            var testInstrumentEntity = await testInstrumentDbSet.FirstOrDefaultAsync(x => x.InstrumentId == instrumentId && x.TestId == testId).ConfigureAwait(false);
            // With no stored link there is nothing to update, and null is returned.
            if (testInstrumentEntity == null)
            {
                return null;
            }

            // All six values are overwritten, so a null passed for a nullable field clears it.
            testInstrumentEntity.IsActive = IsActive;
            testInstrumentEntity.AVActive = AVActive;
            testInstrumentEntity.QCActive = QCActive;
            testInstrumentEntity.LinearityMin = LinearityMin;
            testInstrumentEntity.LinearityMax = LinearityMax;
            testInstrumentEntity.FlagsCheck = FlagsCheck;
            // Update marks every property of the link as modified, and SaveChangesAsync writes it
            // at once.
            testInstrumentDbSet.Update(testInstrumentEntity);
            await dbContext.SaveChangesAsync().ConfigureAwait(false);

            return testInstrumentEntity;
        }

        public virtual async Task<InstrumentEntity> UpdateAsync(InstrumentEntity updatedEntity)
        {
            // With autoSave false the change is only written when the context is saved or the unit
            // of work completes.
            return await base.UpdateAsync(updatedEntity, autoSave: false).ConfigureAwait(false);
        }
    }
}
