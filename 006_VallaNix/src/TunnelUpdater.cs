/*
 * Checks a remote manifest for a newer release of an installed Windows app, then downloads,
 * verifies and swaps two executables while the agent service is stopped. CheckAsync drives the
 * flow. It takes an exclusive lock file and finishes or rolls back any interrupted update found
 * through journal and marker files. It then stages the package, checks its size and SHA-256,
 * extracts only the expected entries, and asks the running service for a lease over a named pipe.
 * The current files are backed up and the journal is written with write-through before the install
 * changes, so a crash leads the next call into RecoverAsync. Pipe replies count only when the
 * pipe's server process id matches the service's.
 */
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Buffers.Binary;

namespace VallaNix;
/// <summary>
/// Has no per-run state besides the injected dependencies, so coordination between runs goes
/// through files under Root.
/// </summary>
public sealed class TunnelUpdater(ServiceControl services,ILogger<TunnelUpdater> logger)
{
 static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"GarrobexTunnel");
 static readonly string Install=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Garrobex Tunnel");
 /// <summary>
 /// Paths are relative to Install, Stage and Backup; entry 0 is both the version source and the
 /// executable whose processes CloseUiAsync kills.
 /// </summary>
 const string Service="GarrobexTunnelAgent";static readonly string[] Files=["GarrobexTunnel.exe","service/Garrobex.Tunnel.Agent.exe"];
 const string ManifestUrl="https://downloads.updates.example/garrobexengine/v2/tunnel-update.json";
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// Accepted only when Protocol is 3 and Sha256 has 64 characters.
 /// </summary>
 public sealed record Release(string Version,int Protocol,string Url,string Sha256);
 public async Task CheckAsync(CancellationToken token)
 {
  if(!OperatingSystem.IsWindows()||!File.Exists(Path.Combine(Root,"installed-service.json")))return;
  // Each call checks the path and every existing ancestor for reparse points.
  RejectLinks(Root);RejectLinks(Install);RejectLinks(Path.Combine(Root,"update.lock"));
  using FileStream? owner=TryLock();if(owner==null)return;
  string pending=Path.Combine(Root,"update-pending.json"),backup=Path.Combine(Root,"UpdateBackup"),stage=Path.Combine(Root,"UpdateStage");
  // A journal means an earlier run stopped after backing up, so it rolls back instead of starting
  // a new update.
  if(File.Exists(pending)){await RecoverAsync(backup,pending,token);return;}
  string inProgressMarker=Path.Combine(Install,".update-in-progress"),flag=Path.Combine(Root,"maintenance.flag");
  if(File.Exists(inProgressMarker)&&File.ReadAllText(inProgressMarker)=="Garrobex Updater")
  {
   File.Delete(inProgressMarker);
   if(File.Exists(flag)&&File.ReadAllText(flag)=="Garrobex Updater")File.Delete(flag);
   await StartTrayAsync(token);
  }
  using var handler=new HttpClientHandler{AllowAutoRedirect=false};
  // The buffer cap limits the buffered manifest read; the streamed download below enforces the
  // same 512 MiB itself.
  using var http=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(5),MaxResponseContentBufferSize=512*1024*1024};
  var release=await http.GetFromJsonAsync<Release>(ManifestUrl,token);
  // A null manifest gives null != 3, which is true, so it returns.
  if(release?.Protocol!=3||!Version.TryParse(release.Version,out var target))return;
  string currentRaw=FileVersionInfo.GetVersionInfo(Path.Combine(Install,Files[0])).FileVersion??"";
  // An unreadable installed version also skips; target 2.4.0 against current 2.4.0 does not
  // update.
  if(!Version.TryParse(currentRaw,out var current)||target<=current)return;
  var uri=new Uri(release.Url,UriKind.Absolute);
  // With redirects disabled, this scheme, host and path check covers the server that actually
  // serves the package.
  if(uri.Scheme!="https"||uri.Host!="downloads.updates.example"||!uri.AbsolutePath.StartsWith("/garrobexengine/v2/",StringComparison.Ordinal)||uri.UserInfo.Length!=0||release.Sha256.Length!=64)throw new IOException("Manifest Tunnel invalido.");
  Directory.CreateDirectory(stage);RejectLinks(stage);
  string package=Path.Combine(stage,"package.zip");
  using(var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,token))
  {
   response.EnsureSuccessStatusCode();
   await using var download=await response.Content.ReadAsStreamAsync(token);
   await using var packageFile=new FileStream(package,FileMode.Create,FileAccess.Write,FileShare.None);
   byte[] buffer=new byte[81920];long total=0;int read;
   while((read=await download.ReadAsync(buffer,token))>0)
   {
    total+=read;
    // 512*1024*1024 is 536,870,912 and fits in int.
    if(total>512*1024*1024)throw new IOException("Pacote muito grande.");
    await packageFile.WriteAsync(buffer.AsMemory(0,read),token);
   }
  }
  // ToHexString yields uppercase, hence the case-insensitive compare with the manifest hash.
  using(var check=File.OpenRead(package))
   if(!Convert.ToHexString(await SHA256.HashDataAsync(check,token)).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("SHA256 Tunnel divergente.");
  ExtractPayload(package,stage);
  using NamedPipeClientStream? lease=await ConnectAsync("update-lease",token);
  // Without a lease nothing has been changed, so the update is only deferred to a later call.
  if(lease==null){logger.LogInformation("Tunnel: update adiado, conexoes em andamento ou agente sem suporte a manutencao.");return;}
  // The backup is complete before the journal exists, so a journal always implies a full backup to
  // restore.
  Directory.CreateDirectory(backup);RejectLinks(backup);
  foreach(var file in Files)Copy(Install,backup,file);
  WriteDurable(pending,JsonSerializer.Serialize(release,Json));
  WriteDurable(flag,"Garrobex Updater");WriteDurable(inProgressMarker,"Garrobex Updater");
  try
  {
   await services.StopAsync(Service,token);await CloseUiAsync(token);
   foreach(var file in Files)Copy(stage,Install,file);
   await services.StartAsync(Service,token);
   await WaitHealthyAsync(release.Version,token);
   File.Delete(pending);File.Delete(flag);File.Delete(inProgressMarker);
   await StartTrayAsync(token);
   logger.LogInformation("Tunnel atualizado para {Version}; identidades e autorizacoes preservadas.",release.Version);
  }
  catch(Exception error)
  {
   // Releases the held lease before RecoverAsync asks for its own, and uses no token so the
   // caller's cancellation cannot abort the rollback.
   lease.Dispose();await RecoverAsync(backup,pending,CancellationToken.None);
   ExceptionDispatchInfo.Capture(error).Throw();
  }
 }
 public static void ExtractPayload(string package,string staging)
 {
  using var zip=ZipFile.OpenRead(package);
  // Needs exactly the names in Files, each at most 400 MiB uncompressed; two entries differing
  // only in case give a distinct count of 1 instead of 2 and are rejected.
  if(zip.Entries.Count!=Files.Length||zip.Entries.Select(e=>e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=Files.Length||zip.Entries.Any(e=>!Files.Contains(e.FullName,StringComparer.Ordinal)||e.Length>400L*1024L*1024L))throw new IOException("Conteudo inesperado no update Tunnel.");
  // Overwrites files left in the stage by an earlier run.
  foreach(var entry in zip.Entries){string target=Path.Combine(staging,entry.FullName);RejectLinks(target);Directory.CreateDirectory(Path.GetDirectoryName(target)!);entry.ExtractToFile(target,true);}
 }
 static FileStream? TryLock()
 {
  // FileShare.None is the lock itself; only IOException maps to null, and other failures
  // propagate.
  try{return new FileStream(Path.Combine(Root,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
  catch(IOException){return null;}
 }
 async Task RecoverAsync(string backup,string journal,CancellationToken token)
 {
  using var lease=await ConnectAsync("update-lease",token);
  // Recovery proceeds if the service is already stopped or grants a lease; otherwise it waits for
  // a later call with the journal kept.
  if(!ServiceStopped()&&lease==null){logger.LogWarning("Tunnel: recuperacao aguardando manutencao segura.");return;}
  await services.StopAsync(Service,token);await CloseUiAsync(token);
  RestorePayload(backup,Install);
  await services.StartAsync(Service,token);
  // A null version makes WaitHealthyAsync accept any successful status reply.
  string? version=FileVersionInfo.GetVersionInfo(Path.Combine(Install,Files[0])).FileVersion;
  await WaitHealthyAsync(version,token);
  File.Delete(journal);File.Delete(Path.Combine(Root,"maintenance.flag"));File.Delete(Path.Combine(Install,".update-in-progress"));
  await StartTrayAsync(token);
 }
 public static void RestorePayload(string backup,string install)
 {
  // All backup files are confirmed before any copy, so a missing one never leaves the install half
  // restored.
  foreach(var relative in Files)
  {
   string backupFile=Path.Combine(backup,relative);
   RejectLinks(backupFile);RejectLinks(Path.Combine(install,relative));
   if(!File.Exists(backupFile))throw new IOException("Backup Tunnel incompleto. Recuperacao automatica suspensa.");
  }
  foreach(var relative in Files)Copy(backup,install,relative);
 }
 static void Copy(string sourceRoot,string targetRoot,string relative)
 {
  string source=Path.Combine(sourceRoot,relative),target=Path.Combine(targetRoot,relative);
  RejectLinks(source);RejectLinks(target);
  Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Copy(source,target,true);
 }
 static void RejectLinks(string path)
 {
  // GetDirectoryName returns null at the root, which ends the walk; components that don't exist
  // are skipped.
  for(string? current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))
   if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Caminho vinculado recusado.");
 }
 static void WriteDurable(string path,string value)
 {
  RejectLinks(path);
  // WriteThrough plus Flush(true) makes the journal and markers reach disk before the install is
  // touched.
  using var stream=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough);
  using var writer=new StreamWriter(stream);writer.Write(value);writer.Flush();stream.Flush(true);
 }
 static async Task CloseUiAsync(CancellationToken token)
 {
  foreach(var process in Process.GetProcessesByName("GarrobexTunnel"))
   using(process)
    if(string.Equals(process.MainModule?.FileName,Path.Combine(Install,Files[0]),StringComparison.OrdinalIgnoreCase)){process.Kill();await process.WaitForExitAsync(token);}
 }
 static async Task StartTrayAsync(CancellationToken token)
 {
  // Runs an existing scheduled task whose name ends with the trimmed contents of owner.sid.
  using var process=Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"schtasks.exe")){UseShellExecute=false,CreateNoWindow=true,ArgumentList={"/Run","/TN","GarrobexTunnel-Tray-"+File.ReadAllText(Path.Combine(Root,"owner.sid")).Trim()}});
  if(process!=null)await process.WaitForExitAsync(token);
 }
 static async Task WaitHealthyAsync(string? version,CancellationToken token)
 {
  // This is a 30-second overall deadline, and each ConnectAsync attempt adds its own 5-second
  // limit.
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(30));
  while(!deadline.IsCancellationRequested)
  {
   // A null pipe means no success or the wrong version, so it waits 500 ms and retries.
   try{using var pipe=await ConnectAsync("status",deadline.Token,version);if(pipe!=null)return;await Task.Delay(500,deadline.Token);}
   catch(IOException){}
   catch(OperationCanceledException) when(!token.IsCancellationRequested){}
  }
  throw new IOException("Novo servico nao confirmou saude.");
 }
 static async Task<NamedPipeClientStream?> ConnectAsync(string command,CancellationToken token,string? version=null)
 {
  var pipe=new NamedPipeClientStream(".","GarrobexTunnel.Control.v1",PipeDirection.InOut,PipeOptions.Asynchronous,TokenImpersonationLevel.Impersonation);
  try
  {
   using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(5));
   await pipe.ConnectAsync(3000,deadline.Token);
   // ServicePid returns 0 when the query fails, so a failed lookup always rejects the pipe.
   if(!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out uint serverPid)||serverPid==0||serverPid!=ServicePid())throw new IOException("Canal nao pertence ao servico.");
   // Framing is a 4-byte little-endian length followed by UTF-8 JSON of the form {"command": ...}.
   byte[] body=JsonSerializer.SerializeToUtf8Bytes(new{command});byte[] size=new byte[4];BinaryPrimitives.WriteInt32LittleEndian(size,body.Length);
   await pipe.WriteAsync(size,deadline.Token);await pipe.WriteAsync(body,deadline.Token);await pipe.FlushAsync(deadline.Token);
   // Reply lengths must fall between 1 and 65,536 bytes before the buffer is allocated.
   await pipe.ReadExactlyAsync(size,deadline.Token);int length=BinaryPrimitives.ReadInt32LittleEndian(size);if(length<1||length>64*1024)throw new IOException("Resposta invalida.");
   byte[] response=new byte[length];await pipe.ReadExactlyAsync(response,deadline.Token);
   using var doc=JsonDocument.Parse(response);bool ok=doc.RootElement.GetProperty("success").GetBoolean();
   // A missing revision (-1) counts as 0, so a reply of 2.4.1 matches a target of 2.4.1.0.
   if(version!=null)ok=ok&&doc.RootElement.TryGetProperty("version",out var remote)&&Version.TryParse(remote.GetString(),out var actual)&&Version.TryParse(version,out var target)&&actual.Major==target.Major&&actual.Minor==target.Minor&&actual.Build==target.Build&&Math.Max(0,actual.Revision)==Math.Max(0,target.Revision);
   if(ok)return pipe;
  }
  catch(Exception error) when(error is IOException or TimeoutException or OperationCanceledException or JsonException)
  {
   // Rethrows only when the caller cancelled; timeouts and bad replies fall through to return
   // null.
   if(token.IsCancellationRequested){pipe.Dispose();throw;}
  }
  pipe.Dispose();return null;
 }
 static bool ServiceStopped()
 {
  IntPtr manager=OpenSCManager(null,null,1);if(manager==IntPtr.Zero)return false;
  // Returns false when the manager or service can't be opened or the query fails.
  try{IntPtr service=OpenService(manager,Service,4);if(service==IntPtr.Zero)return false;try{return QueryServiceStatusEx(service,0,out var st,Marshal.SizeOf<ServiceStatus>(),out _)&&st.State==1;}finally{CloseServiceHandle(service);}}finally{CloseServiceHandle(manager);}
 }
 static uint ServicePid()
 {
  IntPtr manager=OpenSCManager(null,null,1);if(manager==IntPtr.Zero)return 0;
  // Returns 0 on any failure to open or query.
  try{IntPtr service=OpenService(manager,Service,4);if(service==IntPtr.Zero)return 0;try{return QueryServiceStatusEx(service,0,out var st,Marshal.SizeOf<ServiceStatus>(),out _)?st.ProcessId:0;}finally{CloseServiceHandle(service);}}finally{CloseServiceHandle(manager);}
 }
 [DllImport("kernel32.dll")]static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe,out uint processId);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode)]static extern IntPtr OpenSCManager(string? machine,string? database,uint access);
 [DllImport("advapi32.dll",CharSet=CharSet.Unicode)]static extern IntPtr OpenService(IntPtr manager,string name,uint access);
 [DllImport("advapi32.dll")]static extern bool QueryServiceStatusEx(IntPtr service,int level,out ServiceStatus status,int size,out int needed);
 [DllImport("advapi32.dll")]static extern bool CloseServiceHandle(IntPtr handle);
 /// <summary>
 /// Field order follows the native SERVICE_STATUS_PROCESS layout that QueryServiceStatusEx fills.
 /// </summary>
 struct ServiceStatus{public uint Type,State,Accepted,Exit,SpecificExit,CheckPoint,WaitHint,ProcessId,Flags;}
}
