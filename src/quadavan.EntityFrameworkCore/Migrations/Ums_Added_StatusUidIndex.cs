/*
 * Adds a composite index on UmsDeviceStatus keyed by TenantId then StatusUid when applied, and
 * removes it by name when reverted.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20260401215253_Ums_Added_StatusUidIndex")]
    public partial class Ums_Added_StatusUidIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With TenantId as the leading column, queries filtering by tenant alone, or by tenant
            // and StatusUid together, can use this index.
            migrationBuilder.Sql("CREATE INDEX [IX_UmsDeviceStatus_StatusUid] ON [UmsDeviceStatus] ([TenantId] ASC, [StatusUid] ASC)");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name and table must match those created in Up, or the revert cannot find the
            // index to drop.
            migrationBuilder.DropIndex("IX_UmsDeviceStatus_StatusUid", "UmsDeviceStatus");
        }
    }
}
