using System;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

/// <summary>
/// The part of DoorCardNotInIUMCos that the source lacks.
/// </summary>
internal partial class DoorCardNotInIUMCos
{
    /// <summary>
    /// The panel does not hold a card that the database knows for a cardholder: while the credential is
    /// in force (Normal and inside its start and end dates) the cardholder's users are sent to the panels again.
    /// </summary>
    protected async Task CheckAndSendUserToPanel(quadavanDbContext dbContext, WmsCredential card)
    {
        var now = DateTime.UtcNow;
        if (card.Status != CredentialStatus.Normal ||
            (card.StartDate != null && card.StartDate > now) ||
            (card.EndDate != null && card.EndDate <= now))
        {
            return;
        }

        await CardHolderServiceClient.SendUserConfigRequestAsync(card.CardHolderId.Value);
    }
}
