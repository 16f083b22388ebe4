/*
 * Runs the host seeders in a fixed order over one shared context. It ends with a SaveChanges that
 * writes any rows still pending, such as edition feature settings.
 */
using quadavan.EntityFrameworkCore;

namespace quadavan.Migrations.Seed.Host;

public class InitialHostDbBuilder
{
    private readonly quadavanDbContext _context;

    public InitialHostDbBuilder(quadavanDbContext context)
    {
        _context = context;
    }

    public void Create()
    {
        new DefaultEditionCreator(_context).Create();
        new DefaultLanguagesCreator(_context).Create();
        new HostRoleAndUserCreator(_context).Create();

        new DefaultSettingsCreator(_context).Create();


        _context.SaveChanges();
    }
}
