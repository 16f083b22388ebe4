/*
 * EF Core schema migration that renames the UmsAlarmResponse column SiteId to RegionId when
 * applied and renames it back when reverted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20240404013341_Ums_AlarmResponse_RegionId")]
    public partial class Ums_AlarmResponse_RegionId : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because this is a rename rather than a drop and add, the values already stored in
            // the column stay in place under the new name.
            migrationBuilder.RenameColumn(
                name: "SiteId",
                table: "UmsAlarmResponse",
                newName: "RegionId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up exactly, so the column must currently be named RegionId for the rollback
            // to succeed.
            migrationBuilder.RenameColumn(
                name: "RegionId",
                table: "UmsAlarmResponse",
                newName: "SiteId");
        }
    }
}
