/*
 * Gives each test class a running application and helpers that work on its database inside units
 * of work. InitializeAsync first points the configured connection at the test database and
 * publishes the result as an environment variable, so the configuration the application builds
 * next picks it up. It then drops and recreates the schema. Tests reach services through
 * GetRequiredService, and SeedAsync and InUnitOfWorkAsync save their changes by completing the
 * unit of work before disposing it.
 */
using gardenor.lims.autovalidation.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Uow;
using Xunit;

// Every test starts from an empty test database, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace gardenor.lims.autovalidation.Tests;

/// <summary>
/// Starts the module in an ABP application on the database "autovalidation_test" (host and
/// credentials from appsettings.json or ConnectionStrings__autovalidation), with the schema made
/// anew from the model for each test.
/// </summary>
public abstract class AutovalidationTestBase : IAsyncLifetime
{
    private IAbpApplicationWithInternalServiceProvider _application;

    public async Task InitializeAsync()
    {
        var settings = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();
        var connectionString = new NpgsqlConnectionStringBuilder(settings.GetConnectionString("autovalidation")) { Database = "autovalidation_test" };
        // This has to run before CreateAsync, because environment variables override
        // appsettings.json in the configuration the application reads. Whatever database the
        // settings name, only the Database part is replaced; host and credentials stay as
        // configured.
        Environment.SetEnvironmentVariable("ConnectionStrings__autovalidation", connectionString.ConnectionString);

        _application = await AbpApplicationFactory.CreateAsync<autovalidationEntityFrameworkCoreModule>(options => options.Configuration.BasePath = AppContext.BaseDirectory);
        await _application.InitializeAsync();
        // EnsureDeletedAsync comes first because EnsureCreatedAsync does nothing when the database
        // already exists, and rows or an old schema from an earlier run would remain.
        await InUnitOfWorkAsync(async dbContext =>
        {
            await dbContext.Database.EnsureDeletedAsync();
            await dbContext.Database.EnsureCreatedAsync();
        });
    }

    public async Task DisposeAsync()
    {
        await _application.ShutdownAsync();
        _application.Dispose();
    }

    protected T GetRequiredService<T>() => _application.ServiceProvider.GetRequiredService<T>();

    protected IUnitOfWork BeginUnitOfWork() => GetRequiredService<IUnitOfWorkManager>().Begin();

    protected async Task InUnitOfWorkAsync(Func<autovalidationDbContext, Task> action)
    {
        using var unitOfWork = BeginUnitOfWork();
        await action(await GetRequiredService<IDbContextProvider<autovalidationDbContext>>().GetDbContextAsync());
        // Nothing is saved without CompleteAsync, because disposing the unit of work only disposes
        // its DbContexts. An exception thrown in the action skips this call, and the changes are
        // dropped.
        await unitOfWork.CompleteAsync();
    }

    /// <summary>
    /// The entities are added untracked by any later unit of work, so reads in a test come from the
    /// database. Any Guid Ids are filled in on the passed objects when they are added, so callers
    /// can use them afterwards.
    /// </summary>
    protected Task SeedAsync(params object[] entities) => InUnitOfWorkAsync(dbContext =>
    {
        dbContext.AddRange(entities);
        return Task.CompletedTask;
    });
}
