// Stand-in for the Windows 10 Bluetooth API (Windows.Foundation): only what the Windows 10 folder uses.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
