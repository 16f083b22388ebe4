using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    [DbContext(typeof(quadavanDbContext))]
    [Migration("20230517094454_Added_OpenIddict_Entities")]
    partial class Added_OpenIddict_Entities
    {
    }
}
