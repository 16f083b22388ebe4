using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace quadavan.Entities
{
    /// <summary>
    /// Carries an int Id from EntityDto; with no access modifier the class is internal to this
    /// assembly.
    /// </summary>
    class CheckCredentialPinCodeDto : EntityDto
    {
        /// <summary>
        /// Get device list of controllers from appSrevice
        /// </summary>
        public IList<int> ControllerIds { get; set; }

        /// <summary>
        /// Pin code should be execrypted
        /// </summary>
        public string PinCode { get; set; }

    }
}
