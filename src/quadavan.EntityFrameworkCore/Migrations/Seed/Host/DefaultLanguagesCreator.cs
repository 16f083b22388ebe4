/*
 * Seeds the host's language list from a fixed set of fourteen languages, each with a culture name,
 * a native display name and a flag icon class. Each language is added only if no row with the same
 * tenant and culture name exists, and it is saved at once, so a rerun skips rows that are already
 * written.
 */
using Abp.Localization;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.Migrations.Seed.Host;

public class DefaultLanguagesCreator
{
    /// <summary>
    /// The property builds a new list on every read, so the entities one run hands to the context
    /// are not shared with the next read.
    /// </summary>
    public static List<ApplicationLanguage> InitialLanguages => GetInitialLanguages();

    private static List<ApplicationLanguage> GetInitialLanguages()
    {
        // Every language is stored for the host (null tenant Id).
        int? host = null;

        return new List<ApplicationLanguage>
        {
            new (host, "en", "English", "famfamfam-flags us"),
            new (host, "ar", "العربية", "famfamfam-flags sa"),
            new (host, "de", "Deutsch", "famfamfam-flags de"),
            new (host, "it", "Italiano", "famfamfam-flags it"),
            new (host, "fr", "Français", "famfamfam-flags fr"),
            new (host, "pt-BR", "Português (Brasil)", "famfamfam-flags br"),
            new (host, "tr", "Türkçe", "famfamfam-flags tr"),
            new (host, "ru", "Pусский", "famfamfam-flags ru"),
            new (host, "zh-Hans", "简体中文", "famfamfam-flags cn"),
            new (host, "es-MX", "Español (México)", "famfamfam-flags mx"),
            new (host, "es", "Español (Spanish)", "famfamfam-flags es"),
            new (host, "vi", "Tiếng Việt", "famfamfam-flags vn"),
            new (host, "nl", "Dutch (Nederlands)", "famfamfam-flags nl"),
            new (host, "th", "ภาษาไทย", "famfamfam-flags th")
        };
    }
    
    private readonly quadavanDbContext _context;

    public DefaultLanguagesCreator(quadavanDbContext context)
    {
        _context = context;
    }

    public void Create()
    {
        CreateLanguages();
    }

    private void CreateLanguages()
    {
        foreach (var language in InitialLanguages)
        {
            AddLanguageIfNotExists(language);
        }
    }

    private void AddLanguageIfNotExists(ApplicationLanguage language)
    {
        // Matching uses only the tenant and the culture name, so a stored row with another display
        // name or icon counts as present and is left unchanged. Rows hidden by global query
        // filters also count.
        if (_context.Languages.IgnoreQueryFilters().Any(l => l.TenantId == language.TenantId && l.Name == language.Name))
        {
            return;
        }

        _context.Languages.Add(language);

        // Saving each language also writes anything else still pending on the shared context, such
        // as feature rows added earlier.
        _context.SaveChanges();
    }
}
