using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20250514050503_Ums_Added_InactivityExempted")]
    public partial class Ums_Added_InactivityExempted : Migration
    {
    }
}
