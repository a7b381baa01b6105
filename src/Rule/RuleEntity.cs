using System;
using Volo.Abp.Domain.Entities;

namespace gardenor.lims.autovalidation.Rule;

public class RuleEntity : Entity<Guid>
{
    public string Name { get; set; }

    /// <summary>
    /// Stored as a PostgreSQL text array.
    /// </summary>
    public string[]? AffectedTests { get; set; }

    public bool IsActive { get; set; }
}
