/*
 * Holds one user's details as plain settable properties, such as names, numbers, group
 * assignments, PIN and card strings, validity dates, card info, email and web password, with no
 * logic or checks of its own.
 */
using System;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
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
        public string RawCardData { get; set; }

        /// <summary>
        /// Both dates are nullable, so either one may be absent independently of the other.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public CardInfo CardInfo { get; set; }

        public string PanelUserName { get; set; }
        public string Email { get; set; }

        public string   WebPassword { get; set; }

    }
}
