using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20260223030921_Increase_AbpAuditLogs_Parameters_To_Max")]
    public partial class Increase_AbpAuditLogs_Parameters_To_Max : Migration
    {
    }
}
