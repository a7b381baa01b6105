// The host's part, and no more: starts the module with src/appsettings.json (copied beside this
// program; environment variables override it), makes sure the schema exists, then prints the
// instruments whose name holds the term given as the first argument, and their count.
using gardenor.lims.autovalidation.EntityFrameworkCore;
using gardenor.lims.autovalidation.Instrument;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Uow;

using var application = await AbpApplicationFactory.CreateAsync<autovalidationEntityFrameworkCoreModule>(options => options.Configuration.BasePath = AppContext.BaseDirectory);
await application.InitializeAsync();
var services = application.ServiceProvider;

using (var unitOfWork = services.GetRequiredService<IUnitOfWorkManager>().Begin())
{
    var dbContext = await services.GetRequiredService<IDbContextProvider<autovalidationDbContext>>().GetDbContextAsync();
    await dbContext.Database.EnsureCreatedAsync();

    var (instruments, count) = await services.GetRequiredService<IInstrumentRepository>().GetInstrumentsEntitiesForAutoComplete(args.FirstOrDefault());
    foreach (var instrument in instruments)
    {
        Console.WriteLine($"{instrument.GlabInstrumentId} {instrument.Name}");
    }
    Console.WriteLine(count);
}

await application.ShutdownAsync();
