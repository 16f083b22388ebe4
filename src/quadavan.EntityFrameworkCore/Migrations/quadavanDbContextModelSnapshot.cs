using quadavan.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace quadavan.Migrations
{
   [DbContext(typeof(quadavanDbContext))]
   partial class quadavanDbContextModelSnapshot : ModelSnapshot
   {
   }
}
