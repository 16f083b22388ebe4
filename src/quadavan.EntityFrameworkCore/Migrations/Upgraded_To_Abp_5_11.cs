using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20200805083139_Upgraded_To_Abp_5_11")]
    public partial class Upgraded_To_Abp_5_11 : Migration
    {

    }
}
