/*
 * Persists local event entries as indented JSON in one file per directory, keeping a .bak copy of
 * the previous ready contents. The constructor holds an exclusive lock file until Dispose. Save
 * and Clear write through WriteAtomic, which replaces the target only while the caller's guard
 * passes.
 */
using GarreRa.NativeBridge;
using System.Text.Json;

namespace GarreRa.HostRuntime.Support;
sealed class LocalContractHistoryStore:IDisposable{static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};readonly string _path;readonly Func<DateTimeOffset> _now;readonly FileStream _lease;
 /// <summary>
 /// FileShare.None makes a second store on the same directory fail while this one lives, and
 /// DeleteOnClose removes the lock file on Dispose.
 /// </summary>
 internal LocalContractHistoryStore(string directory,Func<DateTimeOffset> now){CheckTree(directory);Directory.CreateDirectory(directory);_path=Path.Combine(directory,"local-contract-history.v1.json");_now=now;_lease=new(_path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,1,FileOptions.DeleteOnClose);}
 internal LocalEventJournalSnapshot Read(){var r=new LocalEventJournalReader(Path.GetDirectoryName(_path),_now,null).ReadContract(Path.GetDirectoryName(_path));return r.Available?r:throw new IOException("Contract history is unavailable.");}
 /// <summary>
 /// Keeps entries at most 5 minutes ahead and within Retention, the first per Id, then the newest
 /// 3000 by time.
 /// </summary>
 internal void Save(IEnumerable<LocalEventEntry> entries,LocalEventJournalSnapshot disk,Func<bool> current){var now=_now();var rows=entries.Where(e=>e.OccurredAt<=now.AddMinutes(5)&&now-e.OccurredAt<=LocalEventJournalReader.Retention).DistinctBy(e=>e.Id).OrderBy(e=>e.OccurredAt).TakeLast(3000).ToArray();CheckTree(Path.GetDirectoryName(_path)!);if(disk.State=="ready")WriteAtomic(_path+".bak",disk.Entries.ToArray(),()=>{if(!current())throw new OperationCanceledException();});WriteAtomic(_path,rows,()=>{if(!current())throw new OperationCanceledException();});}
 internal void Clear(Action guard){CheckTree(Path.GetDirectoryName(_path)!);WriteAtomic(_path,Array.Empty<LocalEventEntry>(),guard);guard();File.Delete(_path+".bak");}
 /// <summary>
 /// Output above 8,388,608 bytes aborts before the move. After a successful move, the temp file no
 /// longer exists for the finally to delete.
 /// </summary>
 static void WriteAtomic(string path,LocalEventEntry[] rows,Action guard){var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{guard();using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){JsonSerializer.Serialize(f,rows,Json);if(f.Length>8_388_608)throw new IOException("Contract history size limit.");f.Flush(true);}guard();File.Move(tmp,path,true);}finally{try{File.Delete(tmp);}catch(IOException){}catch(UnauthorizedAccessException){}}}
 /// <summary>
 /// Rejects the path if any existing ancestor is a reparse point.
 /// </summary>
 static void CheckTree(string path){for(var i=new DirectoryInfo(path);i!=null;i=i.Parent)if(i.Exists&&i.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException();}
 public void Dispose()=>_lease.Dispose();}
sealed class LocalEventExportException(string code):Exception(code){internal string Code{get;}="localEventsExport."+code;}
