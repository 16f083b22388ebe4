/*
 * Two input records. InputData holds an input's type, its area, area group and alarm group links,
 * test settings, an int flag word, two programmable bytes and an optional camera. InputShuntData
 * describes shunting one input and ties it to a relay and a Ras number, with shunt and warning
 * times and an event byte for each.
 */
namespace quadavan.ServiceCore.Shared
{
    public class InputData
    { 
               
        public byte InputType { get; set; }

        public byte Area { get; set; }

        public byte AreaGroup { get; set; }

        public byte AlarmGroup { get; set; }

        public byte TestType { get; set; }

        public int InputFlags { get; set; }

        public byte E_Programmable { get; set; }

        public byte CommsMessage { get; set; }

        public byte TestWithin { get; set; }

        public byte E_SecondProgrammable { get; set; }

        public byte? PreferredCamera { get; set; }

    }

    public class InputShuntData
    {

        public int InputNo { get; set; }


        public byte ShuntTime { get; set; }

        public byte ShuntFlags { get; set; }


        public int RelayNo { get; set; }


        public byte RasNo { get; set; }


        public byte WarningTime { get; set; }


        public byte ShuntEvent { get; set; }


        public byte WarningEvent { get; set; }
    }
}
