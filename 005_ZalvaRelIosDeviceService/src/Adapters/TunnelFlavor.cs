/*
 * Defines a four-value tunnel flavor enum, from Primary through Legacy.
 */
namespace Adapters;

internal enum TunnelFlavor {
    Primary,
    Secondary,
    Fallback,
    Legacy
}
