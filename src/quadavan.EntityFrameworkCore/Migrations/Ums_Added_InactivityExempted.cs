/*
 * An Entity Framework Core migration that adds a nullable bit column, InactivityExempted, to the
 * UmsCardHolder table on upgrade and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20250514050503_Ums_Added_InactivityExempted")]
    public partial class Ums_Added_InactivityExempted : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default value, so rows that already exist receive
            // NULL rather than false.
            migrationBuilder.AddColumn<bool>(
                name: "InactivityExempted",
                table: "UmsCardHolder",
                type: "bit",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back removes the column along with any values stored in it.
            migrationBuilder.DropColumn(
                name: "InactivityExempted",
                table: "UmsCardHolder");
        }
    }
}
