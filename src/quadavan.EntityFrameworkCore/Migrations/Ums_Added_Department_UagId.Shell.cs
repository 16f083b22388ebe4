using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using quadavan.EntityFrameworkCore;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace quadavan.Migrations
{
    public partial class Ums_Added_Department_UagId : Migration { }
}
