/*
 * Decides which shell modules form one connected strip, and which module lies under a given x.
 * Resolve starts from the module named by key. When asked for the upper edge of a module with no
 * Top join, it grows the group through edge-to-edge neighbours that have the same Y and height.
 * Owner then searches that result.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;
internal static class PetConnectedBeam {
 /// <summary>
 /// Key must be set, all four values finite, and the size at least 96 by 72.
 /// </summary>
 internal static bool Valid(PetShellGeometry.Module m)=>m.Key is not null&&float.IsFinite(m.X)&&float.IsFinite(m.Y)&&float.IsFinite(m.Width)&&float.IsFinite(m.Height)&&m.Width>=96&&m.Height>=72;
 internal static bool SupportsRail(PetShellGeometry.Module m)=>Valid(m)&&m.Key is not ("Notice" or "Event");
 internal static IReadOnlyList<PetShellGeometry.Module> Resolve(string key,IReadOnlyList<PetShellGeometry.Module> modules,bool upper) {
  // An unsupported root gives an empty list. The lower edge, or a root that already has a Top
  // join, gives the root alone.
  var root=modules.FirstOrDefault(m=>m.Key==key);if(!SupportsRail(root))return System.Array.Empty<PetShellGeometry.Module>();if(!upper||(PetShellGeometry.ResolveJoin(root,modules)&PetShellGeometry.Join.Top)!=0)return new[]{root};
  List<PetShellGeometry.Module> found=[root];
  // found also serves as the work queue. Matching uses exact float equality, e.g. a root at X=0
  // with Width=200 reaches a module at X=200.
  for(int c=0;c<found.Count;c++){var current=found[c];foreach(var next in modules)if(SupportsRail(next)&&!found.Any(m=>m.Key==next.Key)&&next.Y==root.Y&&next.Height==root.Height&&(PetShellGeometry.ResolveJoin(next,modules)&PetShellGeometry.Join.Top)==0&&(current.X+current.Width==next.X||next.X+next.Width==current.X))found.Add(next);}
  return found.OrderBy(m=>m.X).ToArray();
 }
 /// <summary>
 /// Probes 48 units right of x against half-open spans: x=100 falls in a module at X=120 with
 /// Width=100, since 148 lies in [120,220). No match gives default.
 /// </summary>
 internal static PetShellGeometry.Module Owner(float x,IReadOnlyList<PetShellGeometry.Module> beam)=>beam.FirstOrDefault(m=>x+48>=m.X&&x+48<m.X+m.Width);
}
