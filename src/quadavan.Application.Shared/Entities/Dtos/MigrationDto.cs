/*
 * Reports the outcome of migrating one device: its id, a success flag, error text and warnings.
 */
using System.Collections.Generic;


namespace quadavan.Entities.Dtos
{
    public class MigrationDto
    {
        /// <summary>
        /// A new result starts as failed. Warnings is left null until a list is assigned, so
        /// callers must set it before adding to it.
        /// </summary>
        public MigrationDto(int deviceId) 
        {
            DeviceId = deviceId;
            Result = false;
        }
        public int DeviceId {  get; set; }
        public string Error { get; set; }
        public bool Result { get; set; }
        public List<string> Warnings { get; set; }
    }
}
