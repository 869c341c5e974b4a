/*
 * A plain holder pairing a byte array, Data, with an int, Length.
 */
namespace Common.Client.Models
{
    public class Frame
    {
        public byte[] Data;
        public int Length;
    }
}
