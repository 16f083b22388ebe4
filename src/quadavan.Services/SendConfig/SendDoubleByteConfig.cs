using quadavan.Services.Common;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// This is used for TC3000 database types that are stored in NAC2K protocol data format.
    /// Like Macros, Function key selection, etc
    /// </summary>
    class SendDoubleByteConfig : SendNacBaseConfig
    {
        public SendDoubleByteConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Each record here is two bytes, matching the double-byte format in the summary.
        /// </summary>
        protected override int GetRecordLength()
        {
            return 2;
        }
    }
}
