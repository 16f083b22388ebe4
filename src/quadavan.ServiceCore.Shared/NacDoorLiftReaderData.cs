/*
 * One reader's bus, sub-address and device number, with option bytes for the reader, LEDs and card
 * format. LcdRasLeds is a byte list with no fixed length.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared
{
    public class NacDoorLiftReaderData
    {
       public byte Bus { get; set; }
       public byte SubAddress { get; set; }
       public ushort DeviceNumber { get; set; }
       public byte ReaderOptions { get; set; }
       public List<byte> LcdRasLeds { get; set; }
       public byte WiegandLedOptions { get; set; }
       public byte CardFormat { get; set; }
    };
}
