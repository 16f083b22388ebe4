/*
 * An Entity Framework Core migration for the quadavanDbContext that adds a nullable integer
 * RegionFilterId column to UmsAutomationTrigger in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20260330045742_AddAutomationTriggerRegionFilterId")]
    public partial class AddAutomationTriggerRegionFilterId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing trigger rows take NULL and need no default
            // value.
            migrationBuilder.AddColumn<int>(
                name: "RegionFilterId",
                table: "UmsAutomationTrigger",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any region filter values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "RegionFilterId",
                table: "UmsAutomationTrigger");
        }
    }
}
