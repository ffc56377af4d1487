/*
 * Declares an interface exposing an optional, possibly null backdrop URL.
 */
namespace MelbeLix.UI;

public interface IBackdrop { string? BackdropUrl { get; } }
