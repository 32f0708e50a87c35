using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GarreRa.Core.Overlay;

namespace GarreRa.Desktop;
internal static partial class PetDecorationConfiguration {
 /// <summary>
 /// Reads back what Write stores: no profile reads as no choices on the default background; a
 /// profile whose fields, values or placements Write would refuse reads as false.
 /// </summary>
 internal static bool TryRead(OverlayAppearanceOptions options,out IReadOnlyList<PetDecorationLayout.Choice> choices,out bool blackBackground) {
  choices=[];blackBackground=false;
  if(options.Profile(ProfileId) is not {} profile)return true;
  try {
   var values=profile.GetProperty("values");
   var hasBackground=values.TryGetProperty("blackBackground",out var background);
   if(hasBackground)Exact(values,"blackBackground","decorations");else Exact(values,"decorations");
   var read=new List<PetDecorationLayout.Choice>();
   foreach(var d in values.GetProperty("decorations").EnumerateArray()) {
    Exact(d,"module","slot","kind","position","color","mount");
    var c=new PetDecorationLayout.Choice(d.GetProperty("module").GetString()!,(PetDecorationLayout.Slot)d.GetProperty("slot").GetInt32(),
     (PetDecorationLayout.Kind)d.GetProperty("kind").GetInt32(),d.GetProperty("position").GetInt32(),d.GetProperty("color").GetInt32(),
     (PetDecorationLayout.Mount)d.GetProperty("mount").GetInt32());
    Validate(c);read.Add(c);
   }
   // The same limits as Write: at most 12 choices, each module and slot pair once.
   if(read.Count>12||read.GroupBy(c=>(c.Module,c.Slot)).Any(g=>g.Count()>1))return false;
   var black=hasBackground&&background.GetBoolean();
   choices=read;blackBackground=black;return true;
  }
  catch(System.Exception e) when(e is System.FormatException or System.InvalidOperationException or KeyNotFoundException){choices=[];return false;}
 }
}
