using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
[DbContext(typeof(quadavanDbContext))]
[Migration("20240919000322_Ums_Added_OutputToApi")]
public partial class Ums_Added_OutputToApi : Migration
{
}
}
