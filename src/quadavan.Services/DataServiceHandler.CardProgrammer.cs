using System.Linq;
using System.Text.Json;
using quadavan.CardProgrammer;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// The card programmer request of the data service (DataServiceClient.GetCardProgrammerDataAsync,
    /// which CardProgrammerService calls when a programmer connects): DataInfo is the programmer's API
    /// key, the Identity of its CardProgrammer device; the answer is that device's ScpDataInfo (name,
    /// enabled, uid and its CardProgrammerData config), or an empty string for an unknown key.
    /// </summary>
    public partial class DataServiceHandler
    {
        private string GetCardProgrammerData(DataStoreMsg dataStoreMsg)
        {
            var apiKey = dataStoreMsg.DataInfo;
            if (string.IsNullOrEmpty(apiKey))
                return string.Empty;

            using quadavanDbContext db = quadavanServiceDbContext.CreateDbContext();
            var programmer = db.Devices.FirstOrDefault(d => d.Type == DeviceType.CardProgrammer && d.Identity == apiKey && !d.IsDeleted);
            if (programmer == null)
                return string.Empty;

            var configData = db.DeviceConfigs.Where(c => c.DeviceId == programmer.Id && !c.IsDeleted)
                .Select(c => c.ConfigData).FirstOrDefault();
            return JsonSerializer.Serialize(new ScpDataInfo
            {
                Name = programmer.Name,
                Enabled = programmer.Enabled,
                DeviceUid = programmer.DeviceUid,
                ConfigData = configData
            });
        }
    }
}
