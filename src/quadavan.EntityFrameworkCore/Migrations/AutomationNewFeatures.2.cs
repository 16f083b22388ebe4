using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using quadavan.EntityFrameworkCore;

#nullable disable

namespace quadavan.Migrations
{
    public partial class AutomationNewFeatures : Migration
    {

    }
}
