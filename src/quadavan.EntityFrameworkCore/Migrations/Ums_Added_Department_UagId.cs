/*
 * Schema migration that links each UmsDepartment row to an optional UmsUAG row. Up adds a nullable
 * UAGId column, indexes it and makes it a foreign key to UmsUAG.Id. Down undoes these three steps
 * in the reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20260402044833_Ums_Added_Department_UagId")]
    public partial class Ums_Added_Department_UagId : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing department rows stay valid with no value and no
            // default is needed.
            migrationBuilder.AddColumn<int>(
                name: "UAGId",
                table: "UmsDepartment",
                type: "int",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_UmsDepartment_UAGId",
                table: "UmsDepartment",
                column: "UAGId");

            migrationBuilder.AddForeignKey(
                name: "FK_UmsDepartment_UmsUAG_UAGId",
                table: "UmsDepartment",
                column: "UAGId",
                principalTable: "UmsUAG",
                principalColumn: "Id");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped first because the index and column cannot be removed while
            // the foreign key still depends on them.
            migrationBuilder.DropForeignKey(
                name: "FK_UmsDepartment_UmsUAG_UAGId",
                table: "UmsDepartment");

            migrationBuilder.DropIndex(
                name: "IX_UmsDepartment_UAGId",
                table: "UmsDepartment");

            migrationBuilder.DropColumn(
                name: "UAGId",
                table: "UmsDepartment");
        }
    }
}
