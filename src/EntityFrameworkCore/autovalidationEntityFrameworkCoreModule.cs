/*
 * Registers the autovalidation DbContext with ABP's dependency injection after the shared EF Core,
 * domain and ABP EF Core modules have loaded, and creates repositories for all of its entities.
 * Result data and sandbox repositories load their Test and Instrument navigations whenever details
 * are requested.
 */
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using gardenor.lims.shared.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace gardenor.lims.autovalidation.EntityFrameworkCore;

[DependsOn(
    typeof(sharedEntityFrameworkCoreModule),
    typeof(autovalidationDomainModule),
    typeof(AbpEntityFrameworkCoreModule)
)]
public class autovalidationEntityFrameworkCoreModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        base.PreConfigureServices(context);
        // Set in the pre-configure phase so Npgsql uses its legacy DateTime to timestamp mapping
        // before any context is built; the design-time factory sets the same switch.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContext<autovalidationDbContext>(options =>
        {
            // Remove "includeAllEntities: true" to create
            // default repositories only for aggregate roots
            options.AddDefaultRepositories(true);
            options.Entity<ResultDataEntity>(opt =>
            {
                // Used by the repository's detail queries, so callers get the linked test and
                // instrument without adding includes themselves.
                opt.DefaultWithDetailsFunc = q => q.Include(o => o.Test).Include(o => o.Instrument);
            });
            options.Entity<SandBoxEntity>(opt =>
            {
                opt.DefaultWithDetailsFunc = q => q.Include(o => o.Test).Include(o => o.Instrument);
            });
        });
    }
}
