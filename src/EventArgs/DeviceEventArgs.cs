/*
 * Carries one command code and a payload whose type depends on that command.
 */
namespace DataManMoxa.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        // A REQ_COMMAND_CODE value.
        public uint Command { get; set; }
        public object Data { get; set; }
    }
}
