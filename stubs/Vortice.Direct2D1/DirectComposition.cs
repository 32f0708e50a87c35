// Stand-in for the Vortice.DirectComposition package (3.8.3), which the package registry here does not
// serve. 003 imports the namespace (`using Vortice.DirectComposition;`) but calls none of its members, so
// only the device type stands here to give the namespace a member. Compile-only.
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

public class IDCompositionDevice : ComObject
{
    public IDCompositionDevice(nint nativePtr) : base(nativePtr) { }
}
