/*
 * EF Core schema migration that adds a required boolean OutputToApi column to the UmsHistoryLog
 * table in Up and removes it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20240919000322_Ums_Added_OutputToApi")]
    /// <inheritdoc />
    public partial class Ums_Added_OutputToApi : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills the column for existing rows, which a non-nullable column
            // added to a populated table needs.
            migrationBuilder.AddColumn<bool>(
                name: "OutputToApi",
                table: "UmsHistoryLog",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored flag, and reapplying Up sets all rows back to
            // false.
            migrationBuilder.DropColumn(
                name: "OutputToApi",
                table: "UmsHistoryLog");
        }
    }
}
