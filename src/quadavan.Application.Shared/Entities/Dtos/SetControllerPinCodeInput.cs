/*
 * Pin code input for one controller and an optional credential; the pin is capped at 32
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class SetControllerPinCodeInput
    {
        public int? CredentialId { get; set; }

        public int ControllerId { get; set; }

        [StringLength(32)]
        public string PinCode { get; set; }        
    }
}
