/*
 * Holds one user's details as plain settable properties, with no behaviour of its own.
 */
using System.Security.Cryptography;
using System.Text.Json;
using quadavan.Application.Shared;
using quadavan.Services.Devices;
using quadavan.Services.PanelProfiles;
using quadavan.Services.SiteUploadInfo;
using quadavan.Services.UserAuthorityGroups;
using quadavan.Services.UserGroups;
using quadavan.Services.UserMacro;
using quadavan.Services.WsServices;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using CardInfo = quadavan.ServiceCore.Shared.CardInfo;

namespace quadavan.Services.RetrieveConfig;

public class UserUploadInfo
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public int UserNumber { get; set; }
    public int UserFlags { get; set; }
    public int DoorGroup { get; set; }
    public int FloorGroup { get; set; }
    public int AlarmGroup { get; set; }
    public string UserPin { get; set; }
    public string DurresPin1 { get; set; }
    public string DurresPin2 { get; set; }
    /// <summary>
    /// Card data as text, kept separately from the structured CardInfo below.
    /// </summary>
    public string RawCardData { get; set; }
    /// <summary>
    /// Nullable, so a user with no start or end date is represented by null rather than a default
    /// date.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    /// <summary>
    /// The CardInfo alias at the top makes this the ServiceCore.Shared type.
    /// </summary>
    public CardInfo CardInfo { get; set; }
    public string PanelUserName { get; set; }
    public string Email { get; set; }
    public string WebPassword { get; set; }
    public int UserId { get; set; }
}
