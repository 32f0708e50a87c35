/*
 * Persists a per-account hangar cloud setting as one small JSON file, named by a SHA-256 of the
 * account identity, under a fixed subdirectory of the given root. Save validates the account and
 * refuses reparse points or wrong path kinds. It writes to a uniquely named temporary file with
 * write-through, swaps that into place, and wraps I/O or access failures in
 * LocalHangarStoreException. Update reads, changes and saves under the same lock that Save takes.
 */
using System.Text.Json;
using System.Security.Cryptography;
using GarreRa.NativeBridge;
using System.IO;

namespace GarreRa.HostRuntime.Hangar;

public sealed partial class HangarCloudSettingsStore{
 public sealed record Settings(bool Enabled,bool NoticeShown);
 public static Settings Default{get;}=new(true,false);
 /// <summary>
 /// Unlike Default, this pair turns sync off and marks the notice as already shown.
 /// </summary>
 public static Settings Unreadable{get;}=new(false,true);
 private sealed record FileData(
  [property:System.Text.Json.Serialization.JsonRequired]int SchemaVersion,
  [property:System.Text.Json.Serialization.JsonRequired]string OwnerHash,
  [property:System.Text.Json.Serialization.JsonRequired]bool Enabled,
  [property:System.Text.Json.Serialization.JsonRequired]bool NoticeShown,
  [property:System.Text.Json.Serialization.JsonRequired]string Integrity);
 private const int MaximumBytes=4096;
 /// <summary>
 /// Web defaults give camelCase names, unknown members are rejected, and nesting is capped at depth
 /// four.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,MaxDepth=4};
 private readonly string _directory; private readonly object _gate;
 public HangarCloudSettingsStore(string root){_directory=Path.Combine(Path.GetFullPath(root),"hangar-cloud-v1");_gate=new object();}
 public void Update(BridgeAccountContext owner,Func<Settings,Settings> change){lock(_gate){var current=Read(owner);var next=change(current);if(next!=current)Save(owner,next);}}
 public void Save(BridgeAccountContext owner,Settings settings)
 {
  var hash=OwnerHash(owner);
  lock(_gate)
  {
   try{
    Exists(_directory,true);
    Directory.CreateDirectory(_directory);
    var file=PathFor(hash); Exists(file,false);
    var data=new FileData(1,hash,settings.Enabled,settings.NoticeShown,Integrity(hash,settings.Enabled,settings.NoticeShown));
    byte[]bytes=JsonSerializer.SerializeToUtf8Bytes(data,Json);
    string temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
    try
    {
     using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,MaximumBytes,FileOptions.WriteThrough))
     {
      stream.Write(bytes); stream.Flush(flushToDisk:true);
     }
     // File.Replace is used when a previous file exists and File.Move otherwise; after either
     // succeeds, the delete in the finally block has nothing left to remove.
     if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);
    }
    finally{try{File.Delete(temp);}catch(IOException){}}
   }catch(Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
   {
    throw new LocalHangarStoreException("hangar.cloud_settings_write_failed","The hangar account setting could not be saved.",ex);
   }
  }
 }
 private string PathFor(string hash)=>Path.Combine(_directory,hash+".json");
 private static string OwnerHash(BridgeAccountContext owner)
  {if(owner is null||!owner.IsComplete||new[]{owner.Environment,owner.Authority,owner.Subject}.Any(v=>v.Length>2048||v.Any(char.IsControl)))throw new LocalHangarStoreException("hangar.account_changed","Invalid account.",null);return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[]{"hangar-cloud-v1",owner.Environment,owner.Authority,owner.Subject})));}
 /// <summary>
 /// No options are passed here, so the hashed property names stay PascalCase, unlike the camelCase
 /// stored file.
 /// </summary>
 private static string Integrity(string hash,bool enabled,bool noticeShown)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{SchemaVersion=1,OwnerHash=hash,Enabled=enabled,NoticeShown=noticeShown})));
 /// <summary>
 /// Returns false when the path is missing and true when it exists with the expected kind; it
 /// throws IOException for a reparse point or a file/directory mismatch.
 /// </summary>
 private static bool Exists(string path,bool directory){try{var a=File.GetAttributes(path);if((a&FileAttributes.ReparsePoint)!=0||a.HasFlag(FileAttributes.Directory)!=directory)throw new IOException("Unexpected path type.");return true;}catch(FileNotFoundException){return false;}catch(DirectoryNotFoundException){return false;}}
}
