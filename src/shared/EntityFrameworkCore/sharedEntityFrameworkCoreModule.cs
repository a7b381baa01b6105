using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace gardenor.lims.shared.EntityFrameworkCore;

/// <summary>
/// Makes PostgreSQL, through Npgsql, the provider of every DbContext, as the design-time factory
/// does.
/// </summary>
[DependsOn(typeof(AbpEntityFrameworkCoreModule))]
public class sharedEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpDbContextOptions>(options => options.UseNpgsql());
    }
}
