/*
 * Runs cardholder activity through an inactivity module and a region occupancy module, both
 * created in the constructor with the shared logger. For each event and for RunAsync, the
 * inactivity module is awaited first and the region module second. An exception from the first
 * therefore stops the second from running for that call. Run starts RunAsync in the background and
 * returns at once.
 */
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

public class CardholderActivityService : ICardholderActivityService, ILordaVoService
{
    private readonly ILogger<ICardholderActivityService> _logger;
    private InactivityCardholderModule _inactivityCardholderModule;
    private RegionOccupanncyModule _regionOccupanncyModule;

    public CardholderActivityService(ILogger<ICardholderActivityService> logger)
    {
        _logger = logger;
        _inactivityCardholderModule = new InactivityCardholderModule(logger);
        _regionOccupanncyModule = new RegionOccupanncyModule(logger);
    }

    public async Task ProcessActivityEvent(EventCosInfo eventCosInfo)
    {
        await _inactivityCardholderModule.ProcessActivityEvent(eventCosInfo);
        await _regionOccupanncyModule.ProcessActivityEvent(eventCosInfo);
    }

    public void Run()
    {
        Task.Run(async () => await RunAsync());
    }

    public async Task RunAsync()
    {
        await _inactivityCardholderModule.RunAsync();
        await _regionOccupanncyModule.RunAsync();
    }
}
