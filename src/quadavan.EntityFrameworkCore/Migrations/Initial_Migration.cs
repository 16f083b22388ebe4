using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20170406083347_Initial_Migration")]
    public partial class Initial_Migration : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
