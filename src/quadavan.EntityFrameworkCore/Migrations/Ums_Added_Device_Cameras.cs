/*
 * Schema migration that adds two nullable integer camera columns to the UmsDevice table, and
 * removes them again when rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20260410035947_Ums_Added_Device_Cameras")]
    public partial class Ums_Added_Device_Cameras : Migration
    {
        /// <summary>
        /// Runs when migrating forward. Because both columns are nullable, existing UmsDevice rows
        /// take NULL and need no default value.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "Camera1",
                table: "UmsDevice",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Camera2",
                table: "UmsDevice",
                type: "int",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up by dropping both columns, which discards any camera values stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Camera1",
                table: "UmsDevice");

            migrationBuilder.DropColumn(
                name: "Camera2",
                table: "UmsDevice");
        }
    }
}
