/*
 * Defines the data-transfer shapes for event categories. Two flat records carry per-event display,
 * alarm and notification settings. A create-or-edit request bundles a category's text and priority
 * with a list of those records. The remaining input types look up events for a device, operator or
 * region, edit a device's event settings, or find devices by event code. The classes hold only
 * properties, so any value left unset keeps its type default: false, zero or null.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    #region Event Category

    
    /// <summary>
    /// Holds the same event settings as EventCatDto but with different types for two fields:
    /// ResetList is one string rather than a list of EventCode values, and DeviceType uses the
    /// DeviceType type rather than a plain int.
    /// </summary>
    public class AutomationEventDto : EntityDto
    {
        public DeviceType DeviceType { get; set; }

        public EventCode EventCode { get; set; }

        public bool Selected { get; set; }

        public string EventText { get; set; }

        public bool AckRequired { get; set; }
        public bool AlarmMonitor { get; set; }
        public int Color { get; set; }
        public int ConfirmationTimer { get; set; }
        public string CustomText { get; set; }
        public int DeviceId { get; set; }
        public bool EmailOnEvent { get; set; }
        public bool Flashing { get; set; }
        public bool FollowUpAckRequired { get; set; }
        public string Icon { get; set; }
        public bool LogToHistory { get; set; }
        public bool OutputToApi { get; set; }
        public bool PersistentAlarm { get; set; }
        public int Priority { get; set; }
        public bool PriorityAlarmOverlay { get; set; }
        public bool PushNotification { get; set; }
        public string ResetList { get; set; }
        public bool RestoralRequired { get; set; }
        public bool RestoredType { get; set; }
        public bool RetainInStatus { get; set; }
        /// <summary>
        /// Nullable, so an event record can carry no tenant at all.
        /// </summary>
        public int? TenantId { get; set; }
    }

    /// <summary>
    /// Has every property of AutomationEventDto, plus RespondeRequired and Data.
    /// </summary>
    public class EventCatDto : EntityDto
    {
        public EventCode EventCode { get; set; }

        public string CustomText { get; set; }

        public string Icon { get; set; }

        public int Priority { get; set; }

        public bool AlarmMonitor { get; set; }

        /// <summary>
        /// The property name is used as it stands. Renaming it changes the serialized field name.
        /// </summary>
        public bool RespondeRequired { get; set; }

        public bool AckRequired { get; set; }

        public bool RestoralRequired { get; set; }

        public bool FollowUpAckRequired { get; set; }

        public bool RetainInStatus { get; set; }   

        public bool PushNotification { get; set; }

        public bool RestoredType { get; set; }

        public bool LogToHistory { get; set; }

        public bool OutputToApi { get; set; }

        public bool EmailOnEvent { get; set; }

        public bool PriorityAlarmOverlay { get; set; }

        public int Color { get; set; }

        public bool Flashing { get; set; }

        /// <summary>
        /// This lists the event codes tied to this category for resetting.
        /// </summary>
        public IList<EventCode> ResetList { get; set; }

        public bool Selected { get; set; }

        public string EventText { get; set; }

        public string Data { get; set; }

        public bool PersistentAlarm { get; set; }

        public int ConfirmationTimer { get; set; }
        public int DeviceId { get; set; }
        /// <summary>
        /// A plain int here. Copying from AutomationEventDto needs a cast from the DeviceType
        /// value.
        /// </summary>
        public int DeviceType { get; set; }
        public int? TenantId { get; set; }
    }

    /// <summary>
    /// The Id comes from EntityDto&lt;int?&gt;, so a request may leave it null.
    /// </summary>
    public class CreateOrEditEventCatDto : EntityDto<int?>
    {
        /// <summary>
        /// The data-annotation Required attribute rejects a null EventText. With its default
        /// settings it also rejects an empty one.
        /// </summary>
        [Required]
        public string EventText { get; set; }

        public int Priority { get; set; }

        /// <summary>
        /// This creates or edits a category together with its per-event settings in one request.
        /// </summary>
        public virtual IList<EventCatDto> EventCatDtos {  get; set; }
    }

    /// <summary>
    /// Each of these three inputs adds one id to the fields inherited from GetAllWmsCommonsInput.
    /// This one narrows results to a single device.
    /// </summary>
    public class GetDeviceEventsInput : GetAllWmsCommonsInput
    {
        public int DeviceId { get; set; }
    }

    public class GetOperatorEventsInput : GetAllWmsCommonsInput
    {
        public int OperatorId { get; set; }
    }

    public class GetRegionEventsInput : GetAllWmsCommonsInput
    {
        public int RegionId { get; set; }
    }

    /// <summary>
    /// The nullable fields act as partial updates: null leaves the current value alone.
    /// </summary>
    public class EditDeviceEventsInput
    {
        /// <summary>
        /// Not nullable, so an omitted DeviceId arrives as 0. Unlike GetDeviceEventForEditInput,
        /// there is no EventCode here, so the request names only the device.
        /// </summary>
        public int DeviceId { get; set; }

        public string CustomText { get; set; }

        public int? Priority { get; set; }

        public bool? AlarmMonitor { get; set; }

        public bool? OutputToApi { get; set; }

        public bool? EmailOnEvent { get; set; }

        public bool? PriorityAlarmOverlay { get; set; }

        public bool? PersistentAlarm { get; set; }
    }

    public class GetDeviceEventForEditInput
    {
        /// <summary>
        /// Together with EventCode, this picks out one event on one device.
        /// </summary>
        public int DeviceId { get; set; }

        public EventCode EventCode { get; set; }
    }

    /// <summary>
    /// Adds an EventCode to the fields inherited from GetWmsDevicesInput.
    /// </summary>
    public class GetDevicesByEventInput : GetWmsDevicesInput
    {
        public EventCode EventCode { get; set; }
    }

    #endregion Event Category
}
