/*
 * Keeps the hangar state as one JSON file under a data root and drives a runtime once a second.
 * The driver's timer fires at once and then every second, and each tick awaits the runtime's
 * TickAsync with one shared token that disposal cancels after stopping the timer. The store
 * returns a default document when no file exists, checks size, depth, duplicate keys and
 * cross-field rules on read, and writes through a temporary file that replaces the target.
 */
namespace GarreRa.HostRuntime.Tools;
using System.Text.Json;
using GarreRa.Core.Tools;

public sealed class ExecHangarDriver : IDisposable
{
    private readonly ITimer _timer;
    private readonly CancellationTokenSource _stop=new();
    public ExecHangarDriver(ExecHangarRuntime runtime,TimeProvider? time=null)
    {
        // The discard drops the tick's task, so a TickAsync slower than one second can overlap the
        // next tick.
        _timer=(time??TimeProvider.System).CreateTimer(_=>_=Tick(runtime),null,TimeSpan.Zero,TimeSpan.FromSeconds(1));
    }
    /// <summary>
    /// Only cancellation is swallowed, which covers a tick still running when Dispose cancels the
    /// token.
    /// </summary>
    private async Task Tick(ExecHangarRuntime runtime){try{await runtime.TickAsync(_stop.Token);}catch(OperationCanceledException){}}
    public void Dispose(){_timer.Dispose();_stop.Cancel();}
}
internal sealed record ExecHangarDocument(int SchemaVersion=1,int Revision=0,ExecHangarReminders Reminders=null!,ExecHangarConfig? Config=null,DateTimeOffset? FetchedAt=null,string[] Receipts=null!,ExecHangarMonitoring? Monitoring=null,ExecHangarNotice? PendingStart=null,DateTimeOffset? LegacyMutedBoundary=null,ExecHangarGameMonitoring? GameMonitoring=null);
internal sealed class ExecHangarStore
{
    private static readonly JsonSerializerOptions Options=new(JsonSerializerDefaults.Web){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,MaxDepth=8};
    private readonly string _root;
    public ExecHangarStore(string dataRoot)=>_root=Path.GetFullPath(dataRoot);
    private string PathName=>Path.Combine(_root,"exec-hangar.v1.json");
    private void Guard()
    {
        // Walks from the root up through every ancestor and refuses any existing directory that is
        // a reparse point.
        for(var directory=new DirectoryInfo(_root);directory!=null;directory=directory.Parent)if(directory.Exists&&directory.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Redirected reminder directory.");
        if(Path.Exists(PathName)&&File.GetAttributes(PathName).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Redirected reminder file.");
    }
    public ExecHangarDocument Read()
    {
        // Rejects any object, at any nesting of objects, that repeats a property name.
        void Unique(JsonElement value){if(value.ValueKind==JsonValueKind.Object){var fields=value.EnumerateObject().ToArray();if(fields.Select(v=>v.Name).Distinct().Count()!=fields.Length)throw new InvalidDataException();foreach(var v in fields)Unique(v.Value);}}
        // Files over 64 KiB (65536 bytes) are refused before parsing.
        Guard();if(!File.Exists(PathName))return new ExecHangarDocument(){Reminders=new ExecHangarReminders(false,true,true,5,true,5,null,null,false,false,false),Receipts=Array.Empty<string>()};if(new FileInfo(PathName).Length>64*1024)throw new InvalidDataException();using var json=JsonDocument.Parse(File.ReadAllBytes(PathName),new JsonDocumentOptions{MaxDepth=8});Unique(json.RootElement);var result=JsonSerializer.Deserialize<ExecHangarDocument>(json.RootElement,Options)??throw new InvalidDataException();
        // Config and FetchedAt must both be set or both be absent: a null Config with a set
        // FetchedAt gives true != false, which throws.
        if(result.SchemaVersion!=1||result.Revision<0||result.Reminders==null||result.Receipts==null||result.Receipts.Length>256||result.Receipts.Any(key=>key==null||key.Length>100)||result.Config==null!=!result.FetchedAt.HasValue)throw new InvalidDataException();result.Reminders.Validate();result.Config?.Validate();result.Monitoring?.Validate();result.GameMonitoring?.Validate();var p=result.PendingStart;
        // Boundary must fall 0 to 120 minutes after Due, so Due 10:00 with Boundary 12:30 (150
        // minutes) is rejected.
        if(p!=null&&(!result.Reminders.Enabled||p.Boundary<p.Due||p.Boundary-p.Due>TimeSpan.FromMinutes(120)||result.Monitoring is {} m&&(p.Due<m.StartedAt||p.Due>m.EndsAt||p.Boundary>m.EndsAt)||p.Kind is not ("beforeOpen" or "beforeClose" or "beforeChange" or "leave")))throw new InvalidDataException();
        return result;
    }
    public void Write(ExecHangarDocument value)
    {
        Guard();Directory.CreateDirectory(_root);var temp=PathName+"."+Guid.NewGuid().ToString("N")+".tmp";
        // The data is flushed to disk and the path checked again before the move, and finally
        // removes the temporary file if the move did not happen.
        try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){JsonSerializer.Serialize(stream,value,Options);stream.Flush(true);}Guard();File.Move(temp,PathName,true);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
