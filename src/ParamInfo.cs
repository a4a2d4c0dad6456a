/*
 * Enumerates commands sent to a device and the states of its communication link.
 */
namespace FrequencyConverterMonitor
{
    public enum CommandType
    {
        None,
        Run,
        Stop,
        Back,
        ErrorReset,
    }

    public enum ComminicationState
    {
        None,
        Fault,
        Normal,
        ErrorResponse,
        NotResponse,
        PortError
    }
}
