// Stand-in for Volo.Abp.EntityFrameworkCore and Volo.Abp.EntityFrameworkCore.PostgreSql (not served
// here): the module, DbContext registration, the DbContext base with its soft-delete filter and
// creation time, and the unit of work's DbContext provider, over EF Core and Npgsql.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Volo.Abp.EntityFrameworkCore;

public class AbpEntityFrameworkCoreModule : AbpModule
{
}

public interface IEfCoreDbContext
{
}

public abstract class AbpDbContext<TDbContext>(DbContextOptions<TDbContext> options) : DbContext(options), IEfCoreDbContext
    where TDbContext : DbContext
{
    public IDataFilter DataFilter { get; set; }

    public bool IsSoftDeleteFilterEnabled => DataFilter?.IsEnabled<ISoftDelete>() ?? true;

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        // Hides rows marked deleted while the ISoftDelete filter is on; EF Core reads this
        // context's property again for every query.
        foreach (var type in builder.Model.GetEntityTypes().Select(t => t.ClrType).Where(t => t.IsAssignableTo(typeof(ISoftDelete))).ToList())
        {
            var entity = Expression.Parameter(type);
            builder.Entity(type).HasQueryFilter(Expression.Lambda(Expression.OrElse(
                Expression.Not(Expression.Property(Expression.Constant(this), nameof(IsSoftDeleteFilterEnabled))),
                Expression.Not(Expression.Property(entity, nameof(ISoftDelete.IsDeleted)))), entity));
        }
    }

    /// <summary>
    /// Only creation time and soft delete are handled here, whereas ABP also fills modification and
    /// deletion audit fields, takes its times from IClock and publishes entity change events.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        foreach (var entry in ChangeTracker.Entries().ToList())
        {
            if (entry.State == EntityState.Added && entry.Entity is IHasCreationTime { CreationTime.Ticks: 0 })
            {
                entry.Property(nameof(IHasCreationTime.CreationTime)).CurrentValue = DateTime.Now;
            }
            else if (entry.State == EntityState.Deleted && entry.Entity is ISoftDelete)
            {
                entry.State = EntityState.Modified;
                entry.Property(nameof(ISoftDelete.IsDeleted)).CurrentValue = true;
            }
        }
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }
}

public interface IDbContextProvider<TDbContext> : IServiceProviderAccessor where TDbContext : DbContext
{
    Task<TDbContext> GetDbContextAsync();
}

public class UnitOfWorkDbContextProvider<TDbContext>(IServiceProvider serviceProvider) : IDbContextProvider<TDbContext>
    where TDbContext : AbpDbContext<TDbContext>
{
    public IServiceProvider ServiceProvider => serviceProvider;

    public Task<TDbContext> GetDbContextAsync()
    {
        var unitOfWork = serviceProvider.GetRequiredService<IUnitOfWorkManager>().Current
            ?? throw new AbpException($"{typeof(TDbContext).Name} is only available inside a unit of work: call IUnitOfWorkManager.Begin() first.");
        return Task.FromResult(unitOfWork.GetOrAddDbContext(() =>
        {
            var dbContext = ActivatorUtilities.CreateInstance<TDbContext>(serviceProvider);
            dbContext.DataFilter = serviceProvider.GetRequiredService<IDataFilter>();
            return dbContext;
        }));
    }
}

public class AbpDbContextOptions
{
    internal Action<DbContextOptionsBuilder, string> ConfigureProvider { get; private set; }

    public void UseNpgsql() => ConfigureProvider = (builder, connectionString) => builder.UseNpgsql(connectionString);
}

public class AbpEntityOptions<TEntity>
{
    public Func<IQueryable<TEntity>, IQueryable<TEntity>> DefaultWithDetailsFunc { get; set; }
}

public class AbpDbContextRegistrationOptions(Type dbContextType, IServiceCollection services)
{
    /// <summary>
    /// Aggregate roots are not modelled here: every entity of a DbSet gets a default repository,
    /// unless a custom one is registered for it already.
    /// </summary>
    public void AddDefaultRepositories(bool includeAllEntities = false)
    {
        foreach (var dbSetType in dbContextType.GetProperties().Select(p => p.PropertyType).Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(DbSet<>)))
        {
            var entityType = dbSetType.GenericTypeArguments[0];
            // Here only a direct subclass of Entity<TKey> gets a repository, and only under
            // IRepository<,>; ABP finds the key of any IEntity<TKey> and also registers the
            // read-only and basic repository interfaces.
            if (entityType.BaseType is { IsGenericType: true } baseType && baseType.GetGenericTypeDefinition() == typeof(Entity<>))
            {
                var keyType = baseType.GenericTypeArguments[0];
                services.TryAddTransient(typeof(IRepository<,>).MakeGenericType(entityType, keyType), typeof(EfCoreRepository<,,>).MakeGenericType(dbContextType, entityType, keyType));
            }
        }
    }

    public void Entity<TEntity>(Action<AbpEntityOptions<TEntity>> optionsAction) => services.Configure(optionsAction);
}

public static class AbpEfCoreServiceCollectionExtensions
{
    public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services, Action<AbpDbContextRegistrationOptions> optionsBuilder)
        where TDbContext : AbpDbContext<TDbContext>
    {
        // A DbContext without ConnectionStringNameAttribute fails here, and a missing named string
        // is not replaced; ABP falls back to the type's full name and then to the Default
        // connection string.
        var connectionStringName = typeof(TDbContext).GetCustomAttribute<ConnectionStringNameAttribute>()!.Name;
        services.AddTransient(serviceProvider =>
        {
            var builder = new DbContextOptionsBuilder<TDbContext>();
            serviceProvider.GetRequiredService<IOptions<AbpDbContextOptions>>().Value.ConfigureProvider(builder, serviceProvider.GetRequiredService<IConfiguration>().GetConnectionString(connectionStringName));
            return builder.Options;
        });
        services.AddTransient<IDbContextProvider<TDbContext>, UnitOfWorkDbContextProvider<TDbContext>>();
        optionsBuilder(new AbpDbContextRegistrationOptions(typeof(TDbContext), services));
        return services;
    }
}
