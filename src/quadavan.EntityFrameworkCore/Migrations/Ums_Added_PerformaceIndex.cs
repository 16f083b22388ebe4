/*
 * Adds four indexes to the UmsDevice, UmsRegionMap and UmsRawEvent tables when the migration is
 * applied, and removes them when it is rolled back. Two are built with CreateIndex. The other two
 * are raw SQL because they carry INCLUDE columns, which CreateIndex is not given here. Down drops
 * the indexes in the reverse order of Up, each by name and table, so those names must match the
 * ones Up creates.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20250319005902_Ums_Added_PerformaceIndex")]
    public partial class Ums_Added_PerformaceIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Index 1: UmsDevice - DeviceUid_IsDeleted
            migrationBuilder.CreateIndex(
                name: "IX_UmsDevice_DevideUid_IsDeleted",
                table: "UmsDevice",
                columns: new[] { "DeviceUid", "IsDeleted" });

            // Index 2: UmsDevice - ParentId_IsDeleted_Type with INCLUDE columns
            migrationBuilder.Sql("CREATE INDEX [IX_UmsDevice_ParentId_IsDeleted_Type] ON [UmsDevice] ([ParentId], [IsDeleted], [Type]) INCLUDE ([TenantId], [DeviceUid])");

            // Index 3: UmsRegionMap - MapType_PrimaryId with INCLUDE columns
            migrationBuilder.Sql("CREATE INDEX [IX_UmsRegionMap_MapType_PrimaryId] ON [UmsRegionMap] ([MapType], [PrimaryId]) INCLUDE ([RegionId])");

            // Index 4: UmsRawEvent - ServerId_EventPriority_Id
            migrationBuilder.CreateIndex(
                name: "IX_UmsRawEvent_ServerId_EventPriority_Id ",
                table: "UmsRawEvent",
                columns: new[] { "ServerId", "EventPriority", "Id" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The raw-event index is created last in Up, so it is dropped first here.
            migrationBuilder.DropIndex(
                name: "IX_UmsRawEvent_ServerId_EventPriority_Id",
                table: "UmsRawEvent");

            // This index came from raw SQL in Up, but DropIndex needs only its name and table to
            // remove it, INCLUDE columns and all.
            migrationBuilder.DropIndex(
                name: "IX_UmsRegionMap_MapType_PrimaryId",
                table: "UmsRegionMap");

            // With INCLUDE, TenantId and DeviceUid are stored in the index rows, so a query
            // filtering on ParentId, IsDeleted and Type can read them without a table lookup.
            migrationBuilder.DropIndex(
                name: "IX_UmsDevice_ParentId_IsDeleted_Type",
                table: "UmsDevice");

            // The first index created in Up is dropped last.
            migrationBuilder.DropIndex(
                name: "IX_UmsDevice_DevideUid_IsDeleted",
                table: "UmsDevice");
        }
    }
}
