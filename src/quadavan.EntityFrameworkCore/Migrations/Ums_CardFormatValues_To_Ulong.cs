using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20240416043505_Ums_CardFormatValues_To_Ulong")]
    public partial class Ums_CardFormatValues_To_Ulong : Migration
    {
    }
}
