/*
 * Adds four columns to the UmsAutomationTrigger table when the migration is applied and drops the
 * same four when it is rolled back. Up and Down mirror each other column for column, so applying
 * and then reverting leaves the table schema as it was before.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20250521005758_AutomationNewFeatures")]
    /// <inheritdoc />
    public partial class AutomationNewFeatures : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so rows already in the table are filled with 0 when it
            // is added.
            migrationBuilder.AddColumn<int>(
                name: "DayOfWeek",
                table: "UmsAutomationTrigger",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Nullable with no default, so existing rows simply hold NULL here.
            migrationBuilder.AddColumn<int>(
                name: "DeviceAddress",
                table: "UmsAutomationTrigger",
                type: "int",
                nullable: true);

            // The C# long maps to SQL bigint, and existing rows get 0L.
            migrationBuilder.AddColumn<long>(
                name: "SpecificDaysOfMonth",
                table: "UmsAutomationTrigger",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // The C# byte maps to tinyint, which holds 0 to 255, and existing rows get 0.
            migrationBuilder.AddColumn<byte>(
                name: "SpecificDaysOfWeek",
                table: "UmsAutomationTrigger",
                type: "tinyint",
                nullable: false,
                defaultValue: (byte)0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards every value stored in them, so a rollback loses that
            // data.
            migrationBuilder.DropColumn(
                name: "DayOfWeek",
                table: "UmsAutomationTrigger");

            migrationBuilder.DropColumn(
                name: "DeviceAddress",
                table: "UmsAutomationTrigger");

            migrationBuilder.DropColumn(
                name: "SpecificDaysOfMonth",
                table: "UmsAutomationTrigger");

            migrationBuilder.DropColumn(
                name: "SpecificDaysOfWeek",
                table: "UmsAutomationTrigger");
        }
    }
}
