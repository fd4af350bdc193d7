/*
 * Shared pipe name and millisecond timings for connecting and reconnecting.
 */
namespace EvvoBex.Shared;

public static class PipeConstants
{
    public const string PipeName = "EvvoBex";
    public const int ConnectTimeoutMs = 5000;
    public const int ReconnectDelayMs = 1000;
}
