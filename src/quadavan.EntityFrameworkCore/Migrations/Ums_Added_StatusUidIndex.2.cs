/*
 * Partial migration class bound to quadavanDbContext and identified by the Migration attribute id.
 * This part holds only a parameterless constructor that does nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20260401215253_Ums_Added_StatusUidIndex")]
    public partial class Ums_Added_StatusUidIndex : Migration
    {
        public Ums_Added_StatusUidIndex()
        {
        }
    }
}
