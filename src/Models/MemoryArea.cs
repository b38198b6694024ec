namespace RenesasManager.Models
{
    /// <summary>
    /// Address range of one memory area, filled from the hex values in a checksum reply.
    /// </summary>
    public class MemoryArea
    {
        /// <summary>
        /// The Checksum's memory start address.
        /// </summary>
        public int StartAddress { get; set; }
        /// <summary>
        /// The Checksum's memory end address.
        /// </summary>
        public int EndAddress { get; set; }
    }
}
