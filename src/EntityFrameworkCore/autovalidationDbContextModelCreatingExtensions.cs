/*
 * Maps each autovalidation entity to a prefixed table in the module schema and wires their
 * relationships. Instruments and tests are linked many-to-many through a join entity keyed by both
 * ids. Result data and sandbox rows point to instruments and tests through their Glab ids rather
 * than their primary keys, which is why those ids carry unique indexes. The DbContext calls this
 * once while building its model.
 */
using gardenor.lims.autovalidation.EntityFrameworkCore;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.EntityFrameworkCore;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace gardenor.lims.autovalidation.EntityFrameworkCore;

public static class autovalidationDbContextModelCreatingExtensions
{
    public static void Configureautovalidation(this ModelBuilder builder)
    {
        // Throws ArgumentNullException on a null builder, before any mapping is attempted.
        Check.NotNull(builder, nameof(builder));

        builder.Entity<InstrumentEntity>(b =>
        {
            //Configure table & schema name
            b.ToTable(autovalidationDbProperties.DbTablePrefix + "InstrumentEntity", autovalidationDbProperties.DbSchema);
            // The principal key for this link is set on the ResultDataEntity side, where
            // GlabInstrumentId becomes the matched value.
            b.HasMany(o => o.ResultDataEntities).WithOne(o => o.Instrument);

            // Applies ABP's mapping for base-class members such as audit and extra properties.
            b.ConfigureByConvention();

            //Indexes
            b.HasIndex(x => x.GlabInstrumentId).IsUnique();

            b.HasIndex(q => q.GlabInstrumentId);


        });



        builder.Entity<TestEntity>(b =>
        {
            //Configure table & schema name
            b.ToTable(autovalidationDbProperties.DbTablePrefix + "TestEntity", autovalidationDbProperties.DbSchema);
            // As with instruments, the result-data mapping below sets GlabTestId as the matched
            // key.
            b.HasMany(o => o.ResultDataEntities).WithOne(o => o.Test);

            b.ConfigureByConvention();

            //Indexes
            b.HasIndex(x => x.GlabTestId).IsUnique();
            b.HasIndex(q => q.GlabTestId);
        });

        // Join entity for the many-to-many link between instruments and tests.
        builder.Entity<TestInstrumentEntity>(b =>
        {
            //Configure table & schema name
            b.ToTable(autovalidationDbProperties.DbTablePrefix + "TestInstrumentEntity", autovalidationDbProperties.DbSchema);


            b.ConfigureByConvention();

            // The composite key allows one row per instrument and test pair, so adding the same
            // pair twice is rejected.
            b.HasKey(x => new { x.InstrumentId, x.TestId });

            // No navigation on the join entity; only the instrument's collection sees these rows.
            // Required, so each row must reference an existing instrument.
            b.HasOne<InstrumentEntity>()
          .WithMany(ml => ml.TestInstrumentCollection)
          .HasForeignKey(x => x.InstrumentId)
          .IsRequired();

            // Same shape for the test side, making TestId mandatory too.
            b.HasOne<TestEntity>()
          .WithMany(ml => ml.TestInstrumentCollection)
          .HasForeignKey(x => x.TestId)
          .IsRequired();


            b.HasIndex(x => new { x.InstrumentId, x.TestId });
        });


        builder.Entity<RuleEntity>(b =>
        {
            //Configure table & schema name
            b.ToTable(autovalidationDbProperties.DbTablePrefix + "RuleEntity", autovalidationDbProperties.DbSchema);


            // Rules have no relationships or indexes here, only the table and convention mapping.
            b.ConfigureByConvention();
        });

        builder.Entity<ResultDataEntity>(b =>
        {
            //Configure table & schema name
            b.ToTable(autovalidationDbProperties.DbTablePrefix + "ResultDataEntity", autovalidationDbProperties.DbSchema);

            // TestId on a result row holds a test's GlabTestId, not its primary key; a result
            // joins the test whose GlabTestId equals its TestId.
            b.HasOne(x => x.Test).WithMany(o => o.ResultDataEntities).HasPrincipalKey(x => x.GlabTestId).HasForeignKey(x => x.TestId);

            // Likewise InstrumentId matches GlabInstrumentId on the instrument.
            b.HasOne(x => x.Instrument).WithMany(o => o.ResultDataEntities).HasPrincipalKey(x => x.GlabInstrumentId).HasForeignKey(x => x.InstrumentId);


            b.ConfigureByConvention();

            //Indexes
            b.HasIndex(q => q.VisitId);
            // Indexes on the sample, result, test and instrument columns support lookups by each
            // of them.
            b.HasIndex(q => q.SampleId);
            b.HasIndex(q => q.ResultId);
            b.HasIndex(q => q.TestId);
            b.HasIndex(q => q.InstrumentId);
        });

        // Sandbox rows mirror result data: same Glab-id links to tests and instruments and the
        // same indexed columns.
        builder.Entity<SandBoxEntity>(b =>
        {
            //Configure table & schema name
            b.ToTable(autovalidationDbProperties.DbTablePrefix + "SandBoxEntity", autovalidationDbProperties.DbSchema);

            // TestId and InstrumentId here also carry Glab ids.
            b.HasOne(x => x.Test).WithMany(o => o.SandBoxEntities).HasPrincipalKey(x => x.GlabTestId).HasForeignKey(x => x.TestId);

            b.HasOne(x => x.Instrument).WithMany(o => o.SandBoxEntities).HasPrincipalKey(x => x.GlabInstrumentId).HasForeignKey(x => x.InstrumentId);


            b.ConfigureByConvention();

            //Indexes
            b.HasIndex(q => q.VisitId);
            b.HasIndex(q => q.SampleId);
            b.HasIndex(q => q.ResultId);
            b.HasIndex(q => q.TestId);
            b.HasIndex(q => q.InstrumentId);
        });
    }
}
