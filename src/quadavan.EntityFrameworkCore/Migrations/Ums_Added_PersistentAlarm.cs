/*
 * Adds a non-nullable boolean PersistentAlarm column to the UmsEventCategory and UmsAlarmHeader
 * tables, and Down drops both columns again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.Migrations;
using quadavan.EntityFrameworkCore;



#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20250508014630_Ums_Added_PersistentAlarm")]
    public partial class Ums_Added_PersistentAlarm : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default lets the non-nullable column be added to a table that already has
            // rows, which all start as not persistent.
            migrationBuilder.AddColumn<bool>(
                name: "PersistentAlarm",
                table: "UmsEventCategory",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Same shape as the category column, so both tables get the flag together.
            migrationBuilder.AddColumn<bool>(
                name: "PersistentAlarm",
                table: "UmsAlarmHeader",
                type: "bit",
                nullable: false,
                defaultValue: false);

        }

        /// <summary>
        /// Dropping the columns discards any PersistentAlarm values stored since Up ran.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PersistentAlarm",
                table: "UmsEventCategory");


            migrationBuilder.DropColumn(
                name: "PersistentAlarm",
                table: "UmsAlarmHeader");

        }
    }
}
