using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed;

/// <summary>
/// Scripts for updating version on seed after EF tasks
/// </summary>
public class UmsUpdateVersion
{
    private readonly quadavanDbContext _context;

    public UmsUpdateVersion(quadavanDbContext context)
    {
        _context = context;
    }

    public void Update()
    {
    	// The version comes from the embedded QuadaVanVersion resource, not from the assembly.
    	string version = JsonSerializer.Deserialize<QuadaVanVersionJson>(ResourceAccessor.Instance.GetString("QuadaVanVersion")).QuadaVanVersion;
		string updateVersionSql = "update UmsDevice set [Identity] = @Identity where Type = @Type";
        // Writes the version to every Controller device row; GetCurrentVersion reads it back from
        // the first one.
        object[] parms = { new SqlParameter("@Identity", version), new SqlParameter("@Type", (int)DeviceType.Controller) };
        _context.Database.ExecuteSqlRaw(updateVersionSql, parms);
        _context.SaveChanges();
    }
}
