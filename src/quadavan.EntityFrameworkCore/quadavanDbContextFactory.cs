/*
 * Builds quadavanDbContext for EF Core design-time tools such as migrations. It reads the Default
 * connection string from the configuration at the web project's content root and passes it through
 * the shared configurer; args is ignored.
 */
using quadavan.Configuration;
using quadavan.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace quadavan.EntityFrameworkCore;

public class quadavanDbContextFactory : IDesignTimeDbContextFactory<quadavanDbContext>
{
    public quadavanDbContext CreateDbContext(string[] args)
    {

        var builder = new DbContextOptionsBuilder<quadavanDbContext>();
        var configuration = AppConfigurations.Get(WebContentDirectoryFinder.CalculateContentRootFolder());

        quadavanDbContextConfigurer.Configure(builder, configuration.GetConnectionString("Default"));

        return new quadavanDbContext(builder.Options);
    }
}
