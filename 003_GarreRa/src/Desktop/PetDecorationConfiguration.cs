/*
 * Turns decoration choices into stored appearance options and checks them on the way. Write
 * validates the whole set, rewrites only this profile's entry and carries over every other profile
 * from the previous options. An existing black-background flag is kept unless a new one is passed,
 * and the result is parsed back through OverlayAppearanceOptions.Parse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GarreRa.Core.Overlay;

namespace GarreRa.Desktop;
internal static partial class PetDecorationConfiguration {
 internal const string ProfileId="galdalia";
 internal static bool TryRead(OverlayAppearanceOptions options,out IReadOnlyList<PetDecorationLayout.Choice> choices)=>TryRead(options,out choices,out _);
 internal static OverlayAppearanceOptions Write(IReadOnlyList<PetDecorationLayout.Choice> choices,
  OverlayAppearanceOptions? previous=null,bool? blackBackground=null) {
  // Allows at most 12 choices and at most one per module and slot pair.
  if(choices.Count>12||choices.GroupBy(c=>(c.Module,c.Slot)).Any(g=>g.Count()>1))throw new System.FormatException("Invalid decoration choices");
  foreach(var c in choices)Validate(c);
  // The ordinal sort makes the output independent of input order, and enums are stored as their
  // integer values.
  var values=choices.OrderBy(c=>c.Module,System.StringComparer.Ordinal).ThenBy(c=>c.Slot)
   .Select(c=>new{module=c.Module,slot=(int)c.Slot,kind=(int)c.Kind,position=c.Position,color=c.Color,mount=(int)c.Mount});
  var profiles=(previous??OverlayAppearanceOptions.Empty).ToElement().GetProperty("profiles")
   .EnumerateObject().ToDictionary(p=>p.Name,p=>(object)p.Value,System.StringComparer.Ordinal);
  var profile=new Dictionary<string,object?>{["decorations"]=values};
  // An explicit argument wins. Otherwise an old flag is re-read through TryRead and copied, and if
  // it cannot be read the whole write is refused.
  if(blackBackground is {} black)profile["blackBackground"]=black;
  else if(previous?.Profile(ProfileId) is {} old&&old.GetProperty("values").TryGetProperty("blackBackground",out _)) {
   if(!TryRead(previous!,out _,out var preserved))throw new System.FormatException("Invalid appearance background");
   profile["blackBackground"]=preserved;
  }
  profiles[ProfileId]=new{version=1,values=profile};
  return OverlayAppearanceOptions.Parse(JsonSerializer.Serialize(new{version=1,profiles}));
 }
 private static void Exact(JsonElement value,params string[] keys) {
  // Requires an object whose property names match keys exactly, in any order. An extra, missing or
  // repeated name fails.
  if(value.ValueKind!=JsonValueKind.Object||!value.EnumerateObject().Select(p=>p.Name).Order(System.StringComparer.Ordinal)
   .SequenceEqual(keys.Order(System.StringComparer.Ordinal)))throw new System.FormatException("Invalid decoration fields");
 }
 private static void Validate(PetDecorationLayout.Choice c) {
  // Position and Color must be 0 to 2. A mount other than Lower needs the Left or Right slot and
  // either a Feather, with any mount, or a Bell mounted Upper.
  if(c.Module is not ("Squads" or "Members")||!System.Enum.IsDefined(c.Slot)||!System.Enum.IsDefined(c.Kind)||c.Kind==PetDecorationLayout.Kind.Off
   ||!PetDecorationLayout.Allowed(c.Slot,c.Kind)||c.Position is <0 or >2||c.Color is <0 or >2||!System.Enum.IsDefined(c.Mount)
   ||c.Mount!=PetDecorationLayout.Mount.Lower&&(c.Kind!=PetDecorationLayout.Kind.Feather&&(c.Kind!=PetDecorationLayout.Kind.Bell||c.Mount!=PetDecorationLayout.Mount.Upper)
   ||c.Slot is not(PetDecorationLayout.Slot.Left or PetDecorationLayout.Slot.Right)))throw new System.FormatException("Invalid decoration placement");
 }
}
