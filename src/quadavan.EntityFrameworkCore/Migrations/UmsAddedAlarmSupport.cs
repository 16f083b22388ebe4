/*
 * Rolls back the alarm-support schema change: Down drops seven Ums tables, removes the Incident
 * and Priority columns from UmsHistoryLog, and widens UmsDevice.DeviceUid from nvarchar(100) back
 * to nvarchar(max).
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace quadavan.Migrations
{
    /// <inheritdoc />
    public partial class UmsAddedAlarmSupport : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "UmsAlarmResponse");

            migrationBuilder.DropTable(
                name: "UmsAlarmTransaction");

            migrationBuilder.DropTable(
                name: "UmsEventCategory");

            migrationBuilder.DropTable(
                name: "UmsOperator");

            migrationBuilder.DropTable(
                name: "UmsTriggerOutput");

            migrationBuilder.DropTable(
                name: "UmsAlarmHeader");

            migrationBuilder.DropTable(
                name: "UmsTriggerInput");

            // Dropping these columns discards every value UmsHistoryLog rows hold in them, so
            // reapplying the migration brings the columns back empty.
            migrationBuilder.DropColumn(
                name: "Incident",
                table: "UmsHistoryLog");

            migrationBuilder.DropColumn(
                name: "Priority",
                table: "UmsHistoryLog");

            // Widening to nvarchar(max) cannot truncate existing DeviceUid values, since all of
            // them fit in 100 characters, and the column stays nullable.
            migrationBuilder.AlterColumn<string>(
                name: "DeviceUid",
                table: "UmsDevice",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(100)",
                oldMaxLength: 100,
                oldNullable: true);
        }

    }
}
