namespace BRIRIRO.Models
{
    /// <summary>
    /// A packet for the hub.
    /// </summary>
    public interface IPack
    {
        /// <summary>
        /// The frame: 0x55 0xAA, command, payload length, payload.
        /// </summary>
        byte[] ToData();
    }
}
