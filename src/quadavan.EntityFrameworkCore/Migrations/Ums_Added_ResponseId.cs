using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20231211050102_Ums_Added_ResponseId")]
    public partial class Ums_Added_ResponseId : Migration
    {
    }
}
