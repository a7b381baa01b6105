/*
 * Declares data access for instruments and their links to tests, on top of the generic Guid-keyed
 * repository for InstrumentEntity. An instrument is looked up either by its Guid Id or by its
 * integer GlabInstrumentId. Several members hand back queries rather than lists, so the caller
 * adds to the query and runs it. The autocomplete members return a count alongside their query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.Domain.Repositories;

namespace gardenor.lims.autovalidation.Instrument;

public interface IInstrumentRepository : IRepository<InstrumentEntity, Guid>
{
    Task<IQueryable<TestInstrumentEntity>> GetTestInstrumentEntitiesQueryableAsync(Guid instrumentId);

    Task<IQueryable<TestInstrumentEntity>> GetTestInstrumentEntitiesQueryableAsNoTrackingAsync(Guid instrumentId);

    Task<Guid?> GetInstrumentGuidIdByGlabInstrumentIdAsync(int glabInstrumentId);

    Task<InstrumentEntity> GetInstrumentByGlabInstrumentIdAsync(int glabInstrumentId);

    Task<TestInstrumentEntity> GetTestInstrumentEntityByGlabTestIdAndGlabInstrumentIdAsync(int glabInstrumentId, int glabTestId);

    /// <summary>
    /// TestInstrumentEntity is keyed by the instrument and test pair, so these two Guids name at
    /// most one link.
    /// </summary>
    Task<bool> IsExistTestInstrument(Guid instrumentId, Guid TestId);

    Task<bool> DeleteTestInstrumentAsync(Guid instrumentId, Guid testId);

    /// <summary>
    /// The example host enumerates the returned query and prints the count beside it.
    /// </summary>
    Task<(IQueryable<InstrumentEntity> QueryableInstrumentEntities, int Count)> GetInstrumentsEntitiesForAutoComplete(string term);

    Task<List<InstrumentEntity>> GetPagedListAsync(int skipCount, int maxResultCount, string sorting, bool includeDetails = false, CancellationToken cancellationToken = default);

    Task<IQueryable<InstrumentEntity>> GetInstrumentEntitiesQueryableAsNoTrackingAsync();

    Task<IQueryable<InstrumentEntity>> WithDetailsAsNoTrackingAsync(params Expression<Func<InstrumentEntity, object>>[] propertySelectors);

    Task<(IQueryable<TestEntity> QueryableTestEntities, int Count)> GetInstrumentTestEntitiesForAutocomplete(Guid instrumentId, string term);

    Task<TestInstrumentEntity> UpdateTestInstrumentEntity(Guid instrumentId, Guid testId
       , bool IsActive, bool? AVActive, bool? QCActive, float? LinearityMin, float? LinearityMax, string FlagsCheck);

    Task<InstrumentEntity> UpdateAsync(InstrumentEntity updatedEntity);
}
