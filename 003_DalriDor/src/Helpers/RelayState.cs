/*
 * Numbers relay connection stages: none, attempting, then connected.
 */
namespace DalriDor.Helpers
{
    public enum RelayState
    {
        NoRelay = 0,
        AttemptingRelay = 1,
        RelayConnected = 2,
    }
}
