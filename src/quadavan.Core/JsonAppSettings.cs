using quadavan.ServiceCore.Shared;

namespace quadavan
{
    /// <summary>
    /// The sections of appsettings.json (and of the local settings file) that ServiceResourceManager reads.
    /// </summary>
    public class JsonAppSettings
    {
        public ServiceSettings ServiceSettings { get; set; }

        public VideoSettings VideoSettings { get; set; }
    }
}
