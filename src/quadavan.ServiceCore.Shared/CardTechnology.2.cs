/*
 * Card data formats numbered by position: RawData is 0, and PinOnly, the last of seventeen
 * members, is 16. New members belong at the end so that existing numbers do not change.
 */
namespace quadavan.ServiceCore.Shared;

public enum CardTechnology
{
    RawData
    , Galbevex27
    , Wiegand26
    , Hughes34
    , HIDCorporate1K35
    , HID37
    , K32
    , C36
    , IndalaAsc26
    , IndalaAsc27
    , Wiegand32
    , Wiegand27
    , HIDCorporate1K48
    , HIDISCS38
    , Verex36
    , Verex40
    , PinOnly
}
