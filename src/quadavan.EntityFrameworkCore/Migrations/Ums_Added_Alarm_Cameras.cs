using Microsoft.EntityFrameworkCore.Infrastructure;
using quadavan.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace quadavan.Migrations
{
    public partial class Ums_Added_Alarm_Cameras : Migration
    {
        
    }
}
