/*
 * Keeps at most one pending first-entry observation per account as a JSON file under an
 * achievements-pending-v1 directory. Open names the file by a SHA-256 hash of the account's
 * environment, authority and subject, and holds an exclusive lock file until the lease is
 * disposed. The lease's Read loads that file, and Save replaces it through a temporary copy.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using GarreRa.HostRuntime.Profiles;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Achievements;

sealed class AchievementOutbox(string root)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {PropertyNameCaseInsensitive=false,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,MaxDepth=8};
    readonly string _directory=Path.Combine(Path.GetFullPath(root),"achievements-pending-v1");
    sealed record Saved(int SchemaVersion,string OwnerHash,FirstEntryObservation? Pending,string Integrity);
    internal Lease Open(BridgeAccountContext owner)
    {
        // Each identity part must be at most 2048 characters with no control characters, and the
        // owner must be complete, or InvalidDataException is thrown.
        if(!owner.IsComplete||new[]{owner.Environment,owner.Authority,owner.Subject}.Any(s=>s.Length>2048||
            s.Any(char.IsControl))) throw new InvalidDataException();
        string id=Hash(JsonSerializer.SerializeToUtf8Bytes(new[]{owner.Environment,owner.Authority,owner.Subject}));
        Check(_directory,true);Directory.CreateDirectory(_directory);
        string path=Path.Combine(_directory,id+".json");Check(path+".lock",false);
        // FileShare.None makes the lock exclusive, so a second Open for the same account fails
        // while this lease lives.
        return new(path,id,new(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None));
    }
    static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
    static string Integrity(string owner,FirstEntryObservation? pending)=>Hash(JsonSerializer.SerializeToUtf8Bytes(new{SchemaVersion=1,OwnerHash=owner,Pending=pending},Json));
    /// <summary>
    /// Returns false for a missing path; a reparse point or the wrong kind of entry throws
    /// IOException.
    /// </summary>
    static bool Check(string path,bool directory)
    {
        FileAttributes attributes;try{attributes=File.GetAttributes(path);}
        catch(FileNotFoundException){return false;}
        catch(DirectoryNotFoundException){return false;}
        if(attributes.HasFlag(FileAttributes.ReparsePoint)||attributes.HasFlag(FileAttributes.Directory)!=directory)throw new IOException();
        return true;
    }
    internal sealed class Lease(string path,string hash,FileStream fileLock):IDisposable
    {
        internal FirstEntryObservation? Read()
        {
            Check(Path.GetDirectoryName(path)!,true);if(!Check(path,false))return null;
            byte[] bytes;
            using(var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)){
                // Files that are empty or over 4096 bytes are rejected before parsing.
                long length=source.Length;if(length<=0||length>4096)throw new InvalidDataException();
                bytes=new byte[(int)source.Length];source.ReadExactly(bytes);
            }
            using var doc=JsonDocument.Parse(bytes);LocalPersonalProfileStore.RejectDuplicates(doc.RootElement);
            var saved=JsonSerializer.Deserialize<Saved>(bytes,Json);
            // Accepted only with schema 1, this lease's owner hash, a matching integrity hash and
            // a pending value that is null or valid; anything else throws.
            if(saved is{SchemaVersion:1}&&saved.OwnerHash==hash&&
                saved.Integrity==AchievementOutbox.Integrity(hash,saved.Pending)&&saved.Pending is not{IsValid:false})
                return saved.Pending;
            throw new InvalidDataException();
        }
        internal void Save(FirstEntryObservation? pending,Func<bool> current)
        {
            if(pending is not null&&!pending.IsValid)throw new InvalidDataException();
            // Reading first makes a damaged existing file throw rather than be overwritten.
            // current is checked before writing and again before the swap, so a stale owner leaves
            // the file alone.
            Read();if(!current())throw new OperationCanceledException();
            string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{
                byte[] bytes=JsonSerializer.SerializeToUtf8Bytes(new Saved(1,hash,pending,
                    AchievementOutbox.Integrity(hash,pending)),Json);
                using(var target=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,
                    4096,FileOptions.WriteThrough)){target.Write(bytes);target.Flush(true);}
                Check(Path.GetDirectoryName(path)!,true);bool existing=Check(path,false);
                if(!current())throw new OperationCanceledException();
                if(existing)File.Replace(temporary,path,null);else File.Move(temporary,path);
            }finally{try{File.Delete(temporary);}catch(IOException){}}
        }
        public void Dispose()=>fileLock.Dispose();
    }
}
