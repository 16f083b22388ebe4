/*
 * Reverses this schema migration by dropping twenty-three tables, one call each, through Entity
 * Framework Core's migration builder; each DropTable call records an operation, and the operations
 * run against the database in the order written.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

namespace quadavan.Migrations
{
    public partial class UmsInitialRelease : Migration
    {
        /// <summary>
        /// Runs when the database is rolled back past this migration, and each dropped table loses
        /// all its rows.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Order matters if foreign keys join these tables: a referencing table must go before
            // the table it references, or the drop is rejected.
            migrationBuilder.DropTable(
                name: "IntReturn");

            migrationBuilder.DropTable(
                name: "UmsBlobData");

            migrationBuilder.DropTable(
                name: "UmsCache");

            migrationBuilder.DropTable(
                name: "UmsMELLALIOMap");

            migrationBuilder.DropTable(
                name: "UmsCredentialGroup");

            migrationBuilder.DropTable(
                name: "UmsCustomField");

            migrationBuilder.DropTable(
                name: "UmsCustomMap");

            migrationBuilder.DropTable(
                name: "UmsDeviceConfig");

            migrationBuilder.DropTable(
                name: "UmsDeviceStatus");

            migrationBuilder.DropTable(
                name: "UmsHistoryLog");

            migrationBuilder.DropTable(
                name: "UmsRawEvent");

            migrationBuilder.DropTable(
                name: "UmsRegionMap");

            migrationBuilder.DropTable(
                name: "UmsRequestQueue");

            migrationBuilder.DropTable(
                name: "UmsTzHolidayLink");

            migrationBuilder.DropTable(
                name: "UmsUserNumber");

            // UmsMELLALIO and UmsCredential follow UmsMELLALIOMap and UmsCredentialGroup, keeping
            // that rule.
            migrationBuilder.DropTable(
                name: "UmsMELLALIO");

            migrationBuilder.DropTable(
                name: "UmsCredential");

            migrationBuilder.DropTable(
                name: "UmsDevice");

            migrationBuilder.DropTable(
                name: "UmsCardHolder");

            migrationBuilder.DropTable(
                name: "UmsSite");

            migrationBuilder.DropTable(
                name: "UmsDepartment");

            migrationBuilder.DropTable(
                name: "UmsRegion");

            // Dropped last, after every other table.
            migrationBuilder.DropTable(
                name: "UmsUAG");
        }
    }
}
