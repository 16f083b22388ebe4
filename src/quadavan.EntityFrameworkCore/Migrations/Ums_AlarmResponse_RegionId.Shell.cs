using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace quadavan.Migrations
{
    public partial class Ums_AlarmResponse_RegionId : Migration
    {

    }
}
