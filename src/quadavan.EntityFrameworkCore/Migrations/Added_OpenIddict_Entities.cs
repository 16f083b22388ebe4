using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace quadavan.Migrations
{
    /// <inheritdoc />
    public partial class Added_OpenIddict_Entities : Migration
    {
    }
}
