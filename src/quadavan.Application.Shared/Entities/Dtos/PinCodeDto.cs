/*
 * PIN-code shapes keyed by controller. DeleteCredentialPinCodeDto adds a controller id to the
 * entity Id, CredentialPinCodeDto adds a PIN code, and ControllerPinCodeDto adds a controller
 * name. ControllerPinCodeDto therefore holds all four fields and keeps the 32-character PinCode
 * limit. The other classes are flat inputs and outputs.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class ControllerPinCodeInput : EntityDto
    {
        public int ControllerId { get; set; }
    }

    public class ControllerPinCodeDto : CredentialPinCodeDto
    {
        public string ControllerName { get; set; }
    }

    public class CredentialAssignDto
    {
        public int CredentialId { get; set; }
        public int? CardHolderId { get; set; }
    }

    public class CredentialPinCodeDto : DeleteCredentialPinCodeDto
    {
        [StringLength(32)]
        public string PinCode { get; set; }
    }

    public class DeleteCredentialPinCodeDto : EntityDto
    {
        public int ControllerId { get; set; }
    }

    public class GetCredentialPinCodeInput : EntityDto
    {
        public int ControllerId { get; set; }
    }

    public class GetCredentialPinCodeOutput
    {
        public int CredentialId { get; set; }
        public int ControllerId { get; set; }
        public string ControllerName { get; set; }
        public int? CardHolderId { get; set; }
        public string CardHolderName { get; set; }

        /// <summary>
        /// No length attribute on this output, unlike the inputs.
        /// </summary>
        public string PinCode { get; set; }
    }

    public class SetControllerPinCodeInput
    {
        /// <summary>
        /// Nullable, unlike the integer Id that the other PIN inputs inherit.
        /// </summary>
        public int? CredentialId { get; set; }
        public int ControllerId { get; set; }
        [StringLength(32)]
        public string PinCode { get; set; }
    }
}
