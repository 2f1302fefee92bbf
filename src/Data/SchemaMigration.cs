/*
 * Defines the plugin's database migrations: one run at installation that creates the rate table
 * from its entity mapping, and one run on update that adds the three name columns to an existing
 * table.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Data
{
    /// <summary>
    /// Base schema migration for the multiple taxes plugin
    /// </summary>
    [NopMigration("2020/07/12 20:09:23:6451431", "MelveVo.MultipleTaxes base schema", MigrationProcessType.Installation)]
    public class SchemaMigration : Migration
    {
        public SchemaMigration()
        {
        }
        public override void Up()
        {
            DeleteOldTable();
            //create tables
            Create.TableFor<Domain.MultipleTaxRate>();
        }
        public override void Down()
        {
            DeleteOldTable();
            Delete.Table(Nop.Data.Mapping.NameCompatibilityManager.GetTableName(typeof(Domain.MultipleTaxRate)));
        }
        /// <summary>
        /// A Tax_Rate table that has a PercentageA column is taken as the older layout and dropped
        /// before the table is created or removed.
        /// </summary>
        private void DeleteOldTable()
        {
            if (this.Schema.Table("Tax_Rate").Column("PercentageA").Exists())
            {
                this.Delete.Table("Tax_Rate");
            }
        }
    }

    [NopMigration("2023/11/14 21:07:47:9491442", "MelveVo.MultipleTaxes 200 schema", MigrationProcessType.Update)]
    public class SchemaMigration200 : Migration
    {
        public SchemaMigration200()
        {
        }
        public override void Up()
        {
            // Each column is added only when it is absent, so a table already created from the
            // current entity is left unchanged. NOT NULL with a default fills the existing rows;
            // for example, every existing rate gets the Name "Total".
            if (!Schema.Table("Tax_Rate").Column("Name").Exists())
            {
                this.Alter.Table("Tax_Rate").AddColumn("Name").AsString(20).NotNullable().WithDefaultValue("Total");
            }
            if (!Schema.Table("Tax_Rate").Column("Name2").Exists())
            {
                this.Alter.Table("Tax_Rate").AddColumn("Name2").AsString(20).NotNullable().WithDefaultValue("State");
            }
            if (!Schema.Table("Tax_Rate").Column("Name3").Exists())
            {
                this.Alter.Table("Tax_Rate").AddColumn("Name3").AsString(20).NotNullable().WithDefaultValue("County");
            }
        }
        public override void Down()
        {
        }
    }
}
