/*
 * Maps the multiple tax rate entity to the table named in the plugin defaults, keyed on Id, gives
 * all three percentage columns the same decimal(18, 4) type, and then runs the base configuration.
 */
using MelveVo.Plugin.Tax.MultipleTaxes.Domain;
using MelveVo.Plugin.Tax.MultipleTaxes.Logger;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Data
{
    /// <summary>
    /// Represents a multiple tax rate mapping configuration
    /// </summary>
    public class MultipleTaxRateMap : NopEntityTypeConfiguration<MultipleTaxRate>
    {
        public override void Configure(EntityTypeBuilder<MultipleTaxRate> builder)
        {
            builder.ToTable(MultipleTaxesDefaults.MultipleTaxRateTableName);
            builder.HasKey(taxRate => taxRate.Id);

            // Four digits after the point let a rate such as 8.8750 be stored, with fourteen
            // digits left before it.
            builder.Property(taxRate => taxRate.Percentage).HasColumnType("decimal(18, 4)");
            builder.Property(taxRate => taxRate.Percentage2).HasColumnType("decimal(18, 4)");
            builder.Property(taxRate => taxRate.Percentage3).HasColumnType("decimal(18, 4)");
            
            base.Configure(builder);
        }
    }
}
