/*
 * An instrument row with a Guid key and the integer GlabInstrumentId, which result and sandbox
 * rows store as InstrumentId; the collections hold those rows and the instrument's test links.
 */
using System;
using System.Collections.Generic;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.Domain.Entities;

namespace gardenor.lims.autovalidation.Instrument;

public class InstrumentEntity : Entity<Guid>
{
    public int GlabInstrumentId { get; set; }

    public string Name { get; set; }

    public ICollection<ResultDataEntity> ResultDataEntities { get; set; }

    public ICollection<SandBoxEntity> SandBoxEntities { get; set; }

    public ICollection<TestInstrumentEntity> TestInstrumentCollection { get; set; }
}
