/*
 * Schema migration for the quadavan database context that adds a nullable integer RegionFilterId
 * column to the UmsAutomationTrigger table and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20260330045742_AddAutomationTriggerRegionFilterId")]
    public partial class AddAutomationTriggerRegionFilterId : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing trigger rows get NULL and the column can be added without a
            // default value.
            migrationBuilder.AddColumn<int>(
                name: "RegionFilterId",
                table: "UmsAutomationTrigger",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back loses any values stored in the column.
            migrationBuilder.DropColumn(
                name: "RegionFilterId",
                table: "UmsAutomationTrigger");
        }
    }
}
