/*
 * Defines pin code inputs and outputs per controller. Each pin type builds on the previous one:
 * DeleteCredentialPinCodeDto pairs an entity Id with a controller, CredentialPinCodeDto adds the
 * pin, and ControllerPinCodeDto adds the controller name. GetCredentialPinCodeOutput returns the
 * pin together with the credential, controller and holder details.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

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

    #region Pin Code ActionUI input / output function
    public class DeleteCredentialPinCodeDto : EntityDto
    {
        public int ControllerId { get; set; }
    }

    public class CredentialPinCodeDto : DeleteCredentialPinCodeDto
    {
        /// <summary>
        /// The pin is capped at 32 characters, the same limit as on SetControllerPinCodeInput and
        /// CreateOrEditCredentialDto.
        /// </summary>
        [StringLength(32)]
        public string PinCode { get; set; }        
    }

    /// <summary>
    /// Controller PinCode   Get
    /// </summary>
    public class GetCredentialPinCodeInput : EntityDto
    {
        public int ControllerId { get; set; }
    }

    public class GetCredentialPinCodeOutput
    {
        public int CredentialId { get; set; }

        public int ControllerId { get; set; }

        public string ControllerName { get; set; }

        /// <summary>
        /// CardHolderId is nullable, so the output can have no holder.
        /// </summary>
        public int? CardHolderId { get; set; }

        public string CardHolderName { get; set; }
        
        public string PinCode { get; set; }
    }
    #endregion    
}
