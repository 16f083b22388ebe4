using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20250508014630_Ums_Added_PersistentAlarm")]
    public partial class Ums_Added_PersistentAlarm : Migration
    {
    }
}
