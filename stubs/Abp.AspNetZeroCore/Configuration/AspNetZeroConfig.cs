// Stand-in for the Abp.AspNetZeroCore package (not served here): the configuration that modules fill through Configuration.Modules.AspNetZero().
namespace Abp.AspNetZeroCore.Configuration
{
    public interface IAspNetZeroConfig
    {
        /// <summary>The licence code the configuration gives; kept as given, nothing here reads or checks it.</summary>
        string LicenseCode { get; set; }
    }

    public class AspNetZeroConfig : IAspNetZeroConfig
    {
        public string LicenseCode { get; set; }
    }
}
