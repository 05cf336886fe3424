/*
 * Three tracking states, numbered zero to two in the order declared.
 */
namespace TelvoVan
{
	enum TelvoVanTrackingState
    {
        Idle,
        Running,
        DoneReporting
    }
}
