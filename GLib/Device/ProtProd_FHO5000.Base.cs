namespace GLib.Device
{
    /// <summary>
    /// FHO5000协议：命令与波长同FHO1000
    /// </summary>
    public partial class ProtProd_FHO5000 : ProtProd_FHO1000
    {
    }
}
