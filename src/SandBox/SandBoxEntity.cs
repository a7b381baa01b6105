/*
 * A sandbox entry shaped like a result: visit, sample and result ids, with its test and instrument
 * referenced by Glab ids and reached through Test and Instrument.
 */
using System;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Test;
using Volo.Abp.Domain.Entities;

namespace gardenor.lims.autovalidation.SandBox;

public class SandBoxEntity : Entity<Guid>
{
    public int VisitId { get; set; }

    public int SampleId { get; set; }

    public int ResultId { get; set; }

    /// <summary>
    /// The test's GlabTestId.
    /// </summary>
    public int TestId { get; set; }

    /// <summary>
    /// The instrument's GlabInstrumentId.
    /// </summary>
    public int InstrumentId { get; set; }

    public TestEntity Test { get; set; }

    public InstrumentEntity Instrument { get; set; }
}
