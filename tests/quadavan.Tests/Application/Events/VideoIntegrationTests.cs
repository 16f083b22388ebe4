using System.Threading.Tasks;
using quadavan.Entities.Dtos;
using quadavan.Entities.VideoIntegration;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>The video systems the product links cameras from (WmsVideoIntegrationAppService).</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class VideoIntegrationTests : EventsTestBase
    {
        [Fact]
        public async Task Disabled_video_system_is_created_and_listed()
        {
            var name = UniqueName("Video");
            var service = Resolve<IWmsVideoIntegrationAppService>();

            var id = await InUnitOfWork(() => service.CreateOrEditVideoSystem(new CreateOrEditVideoSystemDto
            {
                Name = name, Enabled = false, ProviderType = "Milestone", ServerUrl = "http://localhost:8081", Username = "viewer", Password = "secret"
            }));

            var list = await InUnitOfWork(() => service.GetAllVideoSystems(new GetAllWmsCommonsInput { Filter = name }));
            var row = Assert.Single(list.Items);
            Assert.Equal(id, row.Id);
            Assert.False(row.Enabled);
            var config = await InUnitOfWork(() => service.GetVideoIntegrationConfig(id));
            Assert.Equal("http://localhost:8081", config.ServerUrl);
        }
    }
}
