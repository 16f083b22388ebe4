/*
 * Each third-party device kind reuses a DeviceType member's value, so the two enums convert by
 * cast; Lift, Door and Dgp map to Panel-prefixed members.
 */
namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Third Party Device Type Enumerator
	/// </summary>
	public enum ThirtPartyDeviceType 
	{
		Controller=DeviceType.Controller,		
		CommsHardware=DeviceType.CommsHardware,		
		Dvr =DeviceType.Dvr,			
		Area=DeviceType.Area,			
		Ras=DeviceType.Ras,			
		Lift=DeviceType.PanelLift,			
		Door=DeviceType.PanelDoor,			
		Input=DeviceType.Input,			
		Dgp=DeviceType.PanelDgp,				
		Relay=DeviceType.Relay,			
		AutomationZone=DeviceType.AutomationZone, 		
		CommsPath=DeviceType.CommsPath					
	}
}
