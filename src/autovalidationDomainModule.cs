/*
 * An ABP module with no configuration of its own.
 */
using Volo.Abp.Modularity;

namespace gardenor.lims.autovalidation;

public class autovalidationDomainModule : AbpModule
{
}
