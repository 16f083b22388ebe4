using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20260410035947_Ums_Added_Device_Cameras")]
    public partial class Ums_Added_Device_Cameras : Migration
    {
    }
}
