/*
 * Measures how long the default pet is really shown and keeps that total in a small JSON file.
 * PetUsageCounter adds the time between samples. PetUsageStore holds a lock-file lease, reads the
 * total, and replaces it through a temporary file after checking the stored value is unchanged.
 * PetUsageProgress feeds samples in, opens the store on the first eligible sample, and saves
 * checkpoints every 30 seconds or when a visible stretch ends. Without a product root, counting
 * stays in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using GarreRa.HostRuntime.Overlay;

namespace GarreRa.Desktop;

/// <summary>既定petが通常window内で本当に見えた累積ミリ秒。</summary>
[SupportedOSPlatform("windows")]
internal sealed class PetUsageCounter {
 /// <summary>
 /// A gap between samples longer than this is not credited, so a stalled sampler adds nothing.
 /// </summary>
 internal const long MaximumObservedGapMs=5000;
 internal long TotalMs{get;private set;}
 /// <summary>
 /// _last is the previous sample time, and _active says whether that sample was eligible, so each
 /// interval is credited by the state at its start.
 /// </summary>
 private long? _last;private bool _active;
 internal PetUsageCounter(long restoredMs=0) {
  if(restoredMs<0)throw new ArgumentOutOfRangeException(nameof(restoredMs));
  TotalMs=restoredMs;
 }
 internal void Sample(long monotonicMs,InformationOverlayRuntimeSnapshot receipt,bool normalWindowVisible) {
  ArgumentNullException.ThrowIfNull(receipt);if(monotonicMs<0)throw new ArgumentOutOfRangeException(nameof(monotonicMs));
  bool eligible=IsEligible(receipt,normalWindowVisible);
  if(_last is {} previous) {
   // When the clock goes backwards, crediting stops and _last is left alone, so nothing is added
   // until a sample reaches the old time again.
   if(monotonicMs<previous) {_active=false;return;}
   long elapsed=monotonicMs-previous;
   // Example: an eligible sample at 1000 followed by one at 3000 adds 2000, but a next sample at
   // 9000 (gap 6000) adds nothing. Min caps the sum at long.MaxValue.
   if(_active&&elapsed<=MaximumObservedGapMs)TotalMs+=Math.Min(elapsed,long.MaxValue-TotalMs);
  }
  _last=monotonicMs;_active=eligible;
 }
 /// <summary>
 /// All of these must hold: window shown, receipt visible, state "open", and effective skin
 /// "GaldaLia" without fallback.
 /// </summary>
 internal static bool IsEligible(InformationOverlayRuntimeSnapshot receipt,bool normalWindowVisible)=>normalWindowVisible
  &&receipt.IsVisible&&receipt.WindowState=="open"&&receipt.EffectiveSkin=="GaldaLia"&&!receipt.UsedFallbackSkin;
}

/// <summary>既定外pet profile専用のローカルprogress値を返すstore。</summary>
internal sealed class PetUsageStore : IDisposable {
 internal const string FileName="galdalia-usage.v1.json";
 private readonly string _directory,_path,_leasePath;private FileStream? _lease;
 /// <summary>
 /// Rejects a relative path and a drive root. The data and lock files live in the
 /// appearance-progress subfolder.
 /// </summary>
 internal PetUsageStore(string productRoot) {
  if(string.IsNullOrWhiteSpace(productRoot)||!Path.IsPathFullyQualified(productRoot))
   throw new ArgumentException("An absolute product storage root is required",nameof(productRoot));
  string root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(productRoot));
  if(root==Path.TrimEndingDirectorySeparator(Path.GetPathRoot(root)!))
   throw new ArgumentException("A drive root is not a product storage root",nameof(productRoot));
  _directory=Path.Combine(root,"appearance-progress");_path=Path.Combine(_directory,FileName);
  _leasePath=Path.Combine(_directory,"galdalia-usage.lock");
 }
 internal long Open() {
  ValidatePaths();Directory.CreateDirectory(_directory);
  // The lease is held until Dispose. FileShare.Read keeps a second opener from getting write
  // access, and ??= reuses a lease already held.
  _lease??=new FileStream(_leasePath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.Read);
  // A failed read releases the lease so a later Open can try again.
  try{return Read();}catch{Dispose();throw;}
 }
 /// <summary>
 /// A missing file or folder maps to zero with notStarted, and the listed read failures map to null
 /// with unavailable.
 /// </summary>
 internal PetDecorationUnlocks.Collection ReadCollection() {
  try{return PetDecorationUnlocks.FromSavedUsage(Read(true),"savedCheckpoint");}
  catch(FileNotFoundException){return PetDecorationUnlocks.FromSavedUsage(0,"notStarted");}
  catch(DirectoryNotFoundException){return PetDecorationUnlocks.FromSavedUsage(0,"notStarted");}
  catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException or OverflowException)
  {return PetDecorationUnlocks.FromSavedUsage(null,"unavailable");}
 }
 private long Read(bool readOnly=false) {
  ValidatePaths();
  FileStream stream;
  // Read-only mode shares write and delete access and rethrows a missing file. Writer mode counts
  // a missing file as 0.
  try{stream=new FileStream(_path,FileMode.Open,FileAccess.Read,readOnly?FileShare.ReadWrite|FileShare.Delete:FileShare.Read);}
  catch(FileNotFoundException){if(readOnly)throw;return 0;}catch(DirectoryNotFoundException){if(readOnly)throw;return 0;}
  using(stream) {
   // The file must be 1 to 1024 bytes and at most 4 levels deep.
   if(stream.Length<=0||stream.Length>1024)throw new InvalidDataException("Invalid progress size");var document=JsonDocument.Parse(stream,new JsonDocumentOptions{MaxDepth=4});using(document) {var root=document.RootElement;
    // Requires exactly schemaVersion and totalMs, with no extras or repeats, and schemaVersion 1.
    // A wrong value kind throws from GetInt32 or GetInt64.
    if(root.ValueKind!=JsonValueKind.Object||!root.EnumerateObject().Select(p=>p.Name).Order(StringComparer.Ordinal).SequenceEqual(["schemaVersion","totalMs"])||root.GetProperty("schemaVersion").GetInt32()!=1)throw new InvalidDataException("Unsupported progress schema");
    long ms=root.GetProperty("totalMs").GetInt64();if(ms<0)throw new InvalidDataException("Negative progress");return ms;
   }
  }
 }
 /// <summary>
 /// Only the lease holder may write. expectedMs is the last saved value, and the new total may not
 /// be lower.
 /// </summary>
 internal void Save(long expectedMs,long totalMs) {
  if(_lease==null)throw new InvalidOperationException("Progress writer lease is not owned");
  if(expectedMs<0||totalMs<expectedMs)throw new InvalidDataException("Progress cannot decrease");
  // If the stored value no longer equals expectedMs, something else changed it and the save is
  // refused.
  if(Read()!=expectedMs)throw new InvalidDataException("Progress changed outside its writer");
  // Uses a uniquely named file in the same folder, which is then moved over the data file instead
  // of rewriting it in place.
  string temporary=Path.Combine(_directory,".galdalia-usage."+Guid.NewGuid().ToString("N")+".tmp");
  try{
   // Writes UTF-8 without a BOM, with write-through, and flushes to disk before the move.
   using(FileStream stream=new(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough))
   using(StreamWriter writer=new(stream,new UTF8Encoding(false))) {
    writer.Write(JsonSerializer.Serialize(new{schemaVersion=1,totalMs}));writer.Flush();stream.Flush(flushToDisk:true);
   }
   // Paths and the stored value are checked again just before commit.
   ValidatePaths();if(Read()!=expectedMs)throw new InvalidDataException("Progress changed before commit");
   File.Move(temporary,_path,true);
  } finally {try{if(File.Exists(temporary))File.Delete(temporary);}catch(IOException){}catch(UnauthorizedAccessException){}}
 }
 private void ValidatePaths() {
  // Walks from the progress folder up to the drive root. Missing levels are skipped, but an
  // existing one that is a file or a reparse point aborts.
  for(DirectoryInfo? d=new DirectoryInfo(_directory);d!=null;d=d.Parent) {
   FileAttributes a;try{a=File.GetAttributes(d.FullName);}catch(FileNotFoundException){continue;}catch(DirectoryNotFoundException){continue;}
   if((a&FileAttributes.Directory)==0)throw new IOException("Progress ancestor is not a directory");
   if((a&FileAttributes.ReparsePoint)!=0)throw new IOException("Redirected progress directory");
  }
  // The data and lock files must not be reparse points either.
  foreach(string target in new[]{_path,_leasePath})if(Path.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new IOException("Redirected progress file");
 }
 public void Dispose(){_lease?.Dispose();_lease=null;}
}

[SupportedOSPlatform("windows")]
internal sealed class PetUsageProgress:IDisposable {
 internal const long CheckpointIntervalMs=30000;
 /// <summary>
 /// _store is null in memory-only mode. _counter is replaced by one seeded from disk once the store
 /// opens.
 /// </summary>
 private readonly PetUsageStore? _store;private PetUsageCounter _counter=new();
 /// <summary>
 /// _nextAttempt is the tick time before which neither a reopen nor a timed checkpoint is tried.
 /// </summary>
 private bool _ready,_wasEligible,_disposed,_hasCheckpoint;private long _savedMs,_nextAttempt;
 internal long TotalMs=>_counter.TotalMs;internal long SavedMs=>_savedMs;
 internal string State{get;private set;}
 /// <summary>
 /// Pending means counted time not yet saved. Persisted needs a checkpoint, either loaded as
 /// nonzero or written, with nothing pending.
 /// </summary>
 internal bool Pending=>_ready&&TotalMs!=_savedMs;internal bool Persisted=>_hasCheckpoint&&!Pending;
 internal PetDecorationUnlocks.Collection ReadCollection()=>_store?.ReadCollection()??PetDecorationUnlocks.FromSavedUsage(null,"memoryOnly");
 internal PetUsageProgress(string? productRoot){_store=productRoot is null?null:new(productRoot);State=_store is null?"memoryOnly":"notStarted";}
 internal void Sample(long now,InformationOverlayRuntimeSnapshot receipt,bool normalWindowVisible) {
  if(_disposed)return;bool eligible=PetUsageCounter.IsEligible(receipt,normalWindowVisible);
  // Memory-only mode counts time but never saves it.
  if(_store is null){_counter.Sample(now,receipt,normalWindowVisible);return;}
  if(!_ready) {
   // Opening is tried only on eligible samples and at most every 30 seconds, so time before a
   // successful open is not counted.
   if(!eligible||now<_nextAttempt)return;
   // On success the counter restarts from the saved total, and this sample only sets its baseline.
   try{_savedMs=_store.Open();_counter=new(_savedMs);_ready=true;_hasCheckpoint=_savedMs>0;State="ready";_nextAttempt=Next(now);}
   catch(Exception ex)when(IsStorageFailure(ex)){State=ReadFailure(ex);_nextAttempt=Next(now);return;}
  }
  // A change from eligible to ineligible saves at once, ignoring the interval.
  bool finalizeCurrentSession=_wasEligible&&!eligible;
  _counter.Sample(now,receipt,normalWindowVisible);_wasEligible=eligible;
  if(Pending&&(finalizeCurrentSession||now>=_nextAttempt))Save(now);
 }
 private void Save(long now) {
  // Rescheduling first means a failed save also waits 30 seconds before the next timed attempt.
  _nextAttempt=Next(now);
  // Data-type failures report invalidData and others writeFailed. _ready stays true, so counting
  // and later attempts continue.
  try{_store!.Save(_savedMs,TotalMs);_savedMs=TotalMs;_hasCheckpoint=true;State="ready";}
  catch(Exception ex)when(IsStorageFailure(ex)){State=ex is InvalidDataException or JsonException or FormatException or InvalidOperationException or OverflowException?"invalidData":"writeFailed";}
 }
 /// <summary>
 /// Saturates instead of overflowing: now=long.MaxValue-10000 gives long.MaxValue.
 /// </summary>
 private static long Next(long now)=>now<=long.MaxValue-CheckpointIntervalMs?now+CheckpointIntervalMs:long.MaxValue;
 private static bool IsStorageFailure(Exception ex)=>ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException or OverflowException;
 /// <summary>
 /// I/O and access errors, including a lock file held by another writer, report readFailedOrInUse.
 /// </summary>
 private static string ReadFailure(Exception ex)=>ex is InvalidDataException or JsonException or FormatException or InvalidOperationException or OverflowException?"invalidData":"readFailedOrInUse";
 /// <summary>
 /// Runs once. A pending total gets a final save, and the lease is released even if that save
 /// throws.
 /// </summary>
 public void Dispose(){if(_disposed)return;_disposed=true;try{if(Pending)Save(Environment.TickCount64);}finally{_store?.Dispose();}}
}
