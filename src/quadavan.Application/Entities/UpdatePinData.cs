namespace quadavan.Entities
{
    /// <summary>
    /// Internal holder pairing one controller ID with one pin string.
    /// </summary>
    class UpdatePinData
    {

        /// <summary>
        /// The ID of newly assigned or old controller
        /// </summary>
        public int ControllerId { get; set; }

        /// <summary>
        /// Encypted Pin
        /// </summary>
        public string EncryptedPin { get; set; }
    }
}
