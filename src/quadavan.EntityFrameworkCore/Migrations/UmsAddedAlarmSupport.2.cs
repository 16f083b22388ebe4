#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20231114220905_Ums_Added_Alarm_Support")]
    public partial class UmsAddedAlarmSupport : Migration
    {
    }
}
