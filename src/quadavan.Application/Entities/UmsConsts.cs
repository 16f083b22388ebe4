namespace quadavan.Entities
{
    public static class UmsConsts
    {
        /// <summary>
        /// Address 32, which the device listing leaves out of sensor, input and access-level lists under a parent.
        /// </summary>
        public const int Byte32 = 32;
    }
}
