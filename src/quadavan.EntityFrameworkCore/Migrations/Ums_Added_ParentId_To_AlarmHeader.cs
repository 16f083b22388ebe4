using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace quadavan.Migrations
{
    /// <inheritdoc />
    public partial class Ums_Added_ParentId_To_AlarmHeader : Migration
    {
    }
}
