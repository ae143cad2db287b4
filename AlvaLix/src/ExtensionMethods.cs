using System.IO.Ports;

namespace AlvaLix
{
    public static class ExtensionMethods
    {
        /// <summary>Writes a single byte to the port, e.g. the ESC that opens the firmware loader.</summary>
        public static void WriteByte(this SerialPort port, byte value)
        {
            // Sends exactly one byte from a one-element buffer.
            port.Write(new byte[] { value }, 0, 1);
        }
    }
}
