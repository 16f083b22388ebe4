/*
 * Card encodings a write can select; each value is sent as one byte.
 */
namespace ScpEngine;

internal enum CardFormat
{
    Tecom27Bit = 0,
    Wiegand26Bit = 1,
}
