/*
 * Declares a single read-only integer Slot property for implementers.
 */
namespace GLib.Device.Interface
{
    public interface IDev_AQ2200Extra
    {
        int Slot { get; }
    }
}
