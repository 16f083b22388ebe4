using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    public partial class Ums_Added_UniqueKeys : Migration
    {
        public Ums_Added_UniqueKeys()
        {
        }
    }
}
