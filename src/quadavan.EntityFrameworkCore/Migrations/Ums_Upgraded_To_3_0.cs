using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using quadavan.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.SqlServer;

#nullable disable

namespace quadavan.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20250316232307_Ums_Upgraded_To_3_0")]
    public partial class Ums_Upgraded_To_3_0 : Migration
    {
    }
}
