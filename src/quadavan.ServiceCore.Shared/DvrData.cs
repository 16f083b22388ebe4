/*
 * Settings held for a Dvr: separate internal and external IP and port pairs, with the ports as
 * ushorts (0..65535), login strings, optional pre-record and recording durations, and a UseGPU
 * switch.
 */
namespace quadavan.ServiceCore.Shared
{


    public class DvrData
    {

        public byte Flags { get; set; }

        public string? InternalIp { get; set; }

           public string? ExternalIp { get; set; }    
        
        public ushort InternalPort { get; set; }

        public ushort ExternalPort { get; set; }



        public string? UserName { get; set; }
        public string? Password { get; set; }

        public int? PreRecordedTime { get; set; }

        public int? RecordedVideoDuration { get; set; }

        public bool UseGPU { get; set; }


    }
}
