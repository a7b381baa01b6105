using System;
using Volo.Abp;
using Volo.Abp.Auditing;

namespace gardenor.lims.autovalidation.TestInstrument;

/// <summary>
/// Links a test to an instrument; the pair is the key.
/// </summary>
public class TestInstrumentEntity : IHasCreationTime, ISoftDelete
{
    public Guid InstrumentId { get; set; }

    public Guid TestId { get; set; }

    public bool IsActive { get; set; }

    public bool? AVActive { get; set; }

    public bool? QCActive { get; set; }

    public float? LinearityMin { get; set; }

    public float? LinearityMax { get; set; }

    public string? FlagsCheck { get; set; }

    public DateTime CreationTime { get; set; }

    public bool IsDeleted { get; set; }
}
