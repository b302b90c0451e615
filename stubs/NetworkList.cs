// Interop declaration for the Windows Network List Manager COM object (the NETWORKLIST type
// library), which this build has no interop assembly for. It declares only what
// NetworkStateMonitor reads: the IsConnectedToInternet property of INetworkListManager, bound late
// through IDispatch by its dispatch id, so the other members of the interface need no declaration.
// The COM object exists only on Windows; elsewhere NetworkStateMonitor's constructor throws.
using System.Runtime.InteropServices;

namespace NETWORKLIST
{
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface NetworkListManager
    {
        [DispId(5)]
        bool IsConnectedToInternet { get; }
    }
}
