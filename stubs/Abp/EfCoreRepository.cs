// Stand-in for the rest of Volo.Abp.EntityFrameworkCore (not served here): the repository base,
// the model conventions and the event inbox and outbox records.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Options;
using Volo.Abp.Auditing;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.Modeling;
using Volo.Abp.Linq;

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreRepository<TDbContext, TEntity, TKey>(IDbContextProvider<TDbContext> dbContextProvider) : IRepository<TEntity, TKey>, ITransientDependency
        where TDbContext : DbContext
        where TEntity : Entity<TKey>
    {
        /// <summary>
        /// Resolves from the provider that the repository came from: Microsoft's container does
        /// no property injection.
        /// </summary>
        public IAbpLazyServiceProvider LazyServiceProvider { get; } = new AbpLazyServiceProvider(dbContextProvider.ServiceProvider);

        public IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();

        protected Task<TDbContext> GetDbContextAsync() => dbContextProvider.GetDbContextAsync();

        protected async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync()).Set<TEntity>();

        public async Task<IQueryable<TEntity>> GetQueryableAsync() => await GetDbSetAsync();

        private async Task<IQueryable<TEntity>> GetQueryableAsync(bool includeDetails)
        {
            var withDetails = LazyServiceProvider.LazyGetRequiredService<IOptions<AbpEntityOptions<TEntity>>>().Value.DefaultWithDetailsFunc;
            return includeDetails && withDetails != null ? withDetails(await GetQueryableAsync()) : await GetQueryableAsync();
        }

        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            // A missing id throws a plain AbpException here, whereas ABP throws
            // EntityNotFoundException.
            return await (await GetQueryableAsync(includeDetails)).FirstOrDefaultAsync(e => e.Id.Equals(id), cancellationToken)
                ?? throw new AbpException($"There is no {typeof(TEntity).Name} with the id {id}.");
        }

        public virtual async Task<List<TEntity>> GetPagedListAsync(int skipCount, int maxResultCount, string sorting, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            return await (await GetQueryableAsync(includeDetails)).OrderByIf<TEntity, IQueryable<TEntity>>(!sorting.IsNullOrWhiteSpace(), sorting)
                .PageBy(skipCount, maxResultCount).ToListAsync(cancellationToken);
        }

        public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            dbContext.Update(entity);
            if (autoSave)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
            return entity;
        }
    }
}

namespace Volo.Abp.EntityFrameworkCore.Modeling
{
    public static class AbpEntityTypeBuilderExtensions
    {
        /// <summary>
        /// IsDeleted defaults to false, so rows inserted outside EF Core are not hidden.
        /// </summary>
        public static void ConfigureByConvention(this EntityTypeBuilder builder)
        {
            // Only soft delete is configured here, whereas ABP's convention also sets up
            // concurrency stamps, extra properties, auditing and multi-tenancy columns.
            if (builder.Metadata.ClrType.IsAssignableTo(typeof(ISoftDelete)))
            {
                builder.Property(nameof(ISoftDelete.IsDeleted)).HasDefaultValue(false);
            }
        }
    }
}

namespace Volo.Abp.EntityFrameworkCore.DistributedEvents
{
    public abstract class EventRecord : Entity<Guid>, IHasCreationTime
    {
        public string EventName { get; set; }

        public byte[] EventData { get; set; }

        public DateTime CreationTime { get; set; }
    }

    /// <summary>
    /// ABP's inbox record also holds the message id and whether and when it was processed; here it
    /// stores only the name, the data and the creation time.
    /// </summary>
    public class IncomingEventRecord : EventRecord;

    public class OutgoingEventRecord : EventRecord;

    public interface IHasEventInbox
    {
        DbSet<IncomingEventRecord> IncomingEvents { get; set; }
    }

    public interface IHasEventOutbox
    {
        DbSet<OutgoingEventRecord> OutgoingEvents { get; set; }
    }

    public static class EventBoxModelBuilderExtensions
    {
        public static void ConfigureEventInbox(this ModelBuilder builder) => builder.Entity<IncomingEventRecord>().ToTable("AbpEventInbox");

        public static void ConfigureEventOutbox(this ModelBuilder builder) => builder.Entity<OutgoingEventRecord>().ToTable("AbpEventOutbox");
    }
}
