/*
 * Ensures a subscribable edition named Standard exists and that three chat features are switched
 * on for it. CreateEditions looks the edition up with global query filters ignored, so hidden rows
 * still count. It saves a new edition when none is found, which gives it an Id, and then adds any
 * missing feature rows for that Id.
 */
using quadavan.EntityFrameworkCore;
using System.Linq;
using Abp.Application.Editions;
using Abp.Application.Features;
using Microsoft.EntityFrameworkCore;
using quadavan.Editions;
using quadavan.Features;

namespace quadavan.Migrations.Seed.Host;

public class DefaultEditionCreator
{
    private readonly quadavanDbContext _context;

    public DefaultEditionCreator(quadavanDbContext context)
    {
        _context = context;
    }

    public void Create()
    {
        CreateEditions();
    }

    private void CreateEditions()
    {
        var defaultEdition = _context.Editions.IgnoreQueryFilters().FirstOrDefault(e => e.Name == "Standard");
        if (defaultEdition == null)
        {
            defaultEdition = new SubscribableEdition { Name = "Standard", DisplayName = "Standard" };
            _context.Editions.Add(defaultEdition);
            _context.SaveChanges();
        }

        // The Id is only positive once the edition row is stored, so features are attached only to
        // a saved edition.
        if (defaultEdition.Id > 0)
        {
            CreateFeatureIfNotExists(defaultEdition.Id, AppFeatures.ChatFeature, true);
            CreateFeatureIfNotExists(defaultEdition.Id, AppFeatures.TenantToTenantChatFeature, true);
            CreateFeatureIfNotExists(defaultEdition.Id, AppFeatures.TenantToHostChatFeature, true);
        }
    }

    private void CreateFeatureIfNotExists(int editionId, string featureName, bool isEnabled)
    {
        var feature =
            _context.EditionFeatureSettings.IgnoreQueryFilters()
                .FirstOrDefault(ef => ef.EditionId == editionId && ef.Name == featureName);

        if (feature == null)
        {
            // The row is added but not saved here; a later SaveChanges on the same context, such
            // as the one that ends InitialHostDbBuilder.Create, writes it. The value is
            // lowercased, so true is stored as "true".
            _context.EditionFeatureSettings.Add(new EditionFeatureSetting
            {
                EditionId = editionId,
                Name = featureName,
                Value = isEnabled.ToString().ToLower()
            });
        }
    }


}
