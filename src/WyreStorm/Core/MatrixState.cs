/*
 * Connection states of a matrix; NotConfigured is first, so it is the default.
 */
namespace EvvoNia.WyreStorm.Core
{
    public enum MatrixState
    {
        NotConfigured,
        Connecting,
        Online,
        Disconnected
    }
}
