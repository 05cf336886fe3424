/*
 * Seven named states, numbered from zero in the order declared.
 */
namespace TelvoVan
{
	public enum AdCoveredState
    {
        Resized,
        Transparent,
        OffScreen,
        Covered,
        Collapsed,
        IsHitTestVisible,
        FullyVisible
    }
}
