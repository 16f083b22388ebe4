/*
 * One user's data in packet form: id, optional UAG id and link flag, panel user name, flags, PIN,
 * raw data, optional start and end dates, user number, credential status, card id and panel access
 * groups in a nullable long. These are followed by the controller and credential group ids, first
 * and last names, card name, email and web password.
 */
using System;

namespace quadavan.ServiceCommon {
    public class UserPacket {
        public int Id { get; set; }
        public int? UAGId { get; set; }
        public bool? UAGLinked { get; set; }
        public string PanelUserName { get; set; }
        public int? Flags { get; set; }
        public string PinCode { get; set; }
        public string RawData { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? UserNo { get; set; }
        public CredentialStatus Status { get; set; }
        public int CardId { get; set; }
        public long? PanelAccessGroups { get; set; }

        // These items are only in NAC User packet
        public int ControllerId { get; set; }
        public int CredentialGroupId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CardName { get; set; }
        public string Email { get; set; }
        public string WebPassword { get; set; }
    }
}
