/*
 * Connects Rhino to a local Relay client over a named pipe, authenticates it with an HMAC
 * challenge, and runs tool requests it sends against the active document. The plugin creates one
 * RelayClient at load and drives it from Rhino's Idle event, and the four commands start it, stop
 * it, report its status or toggle modeling permission. A background loop reads newline-delimited
 * JSON from the pipe and passes each message to Handle, which authenticates the peer and queues
 * accepted commands. Tick runs on the UI thread, executes at most one queued command per idle pass
 * through ToolExecutor, and sends the result back. A generation counter and the document serial
 * tie each queued command to the connection and document it arrived on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;

namespace CodexRelayRhino {
 /// <summary>
 /// Loads at Rhino startup and holds the single shared RelayClient that every command below reaches
 /// through Client.
 /// </summary>
 [Guid("b65331d8-4fa8-4aec-9a32-f72d68c56a4b")] public sealed class RelayPlugin : PlugIn { internal static RelayClient Client;
 public override PlugInLoadTime LoadTime { get { return PlugInLoadTime.AtStartup; } }
 /// <summary>
 /// Idle is subscribed before Start, so Tick runs from the first idle pass after the background
 /// connection begins.
 /// </summary>
 protected override LoadReturnCode OnLoad(ref string errorMessage){ Client=new RelayClient(); RhinoApp.Idle += OnIdle; Client.Start(); RhinoApp.WriteLine("NorlaDor Rhino: read-only connection started. CodexRelayStatus / CodexRelayAllowEdits / CodexRelayStop."); return LoadReturnCode.Success; }
 /// <summary>
 /// Any exception escaping Tick stops the client rather than recurring on every idle pass; the user
 /// reconnects with CodexRelayStart.
 /// </summary>
 static void OnIdle(object sender, System.EventArgs args){ try{ if(Client!=null)Client.Tick(); }catch(Exception){ if(Client!=null)Client.Stop(); RhinoApp.WriteLine("Relay stopped after a connection error. Run CodexRelayStart to reconnect."); } }
 protected override void OnShutdown(){ RhinoApp.Idle -= OnIdle; if(Client!=null)Client.Dispose(); Client=null; }
 }
 public sealed class StatusCommand : Command { public override string EnglishName { get { return "CodexRelayStatus"; } } protected override Result RunCommand(RhinoDoc doc,RunMode mode){RhinoApp.WriteLine(RelayPlugin.Client==null?"Plugin unavailable":RelayPlugin.Client.Status);return Result.Success;} }
 /// <summary>
 /// Start does nothing while the client is enabled or while the previous connection task is still
 /// finishing.
 /// </summary>
 public sealed class StartCommand : Command { public override string EnglishName { get { return "CodexRelayStart"; } } protected override Result RunCommand(RhinoDoc doc,RunMode mode){if(RelayPlugin.Client!=null)RelayPlugin.Client.Start();return Result.Success;} }
 public sealed class StopCommand : Command { public override string EnglishName { get { return "CodexRelayStop"; } } protected override Result RunCommand(RhinoDoc doc,RunMode mode){if(RelayPlugin.Client!=null)RelayPlugin.Client.Stop();RhinoApp.WriteLine("Relay stopped; queued operations cancelled and modeling permission cleared.");return Result.Success;} }
 /// <summary>
 /// Rhino option indices start at 1, so index 2 is AllowModeling. Enter, Escape or ReadOnly all
 /// leave the connection read-only.
 /// </summary>
 public sealed class AllowEditsCommand : Command { public override string EnglishName { get { return "CodexRelayAllowEdits"; } } protected override Result RunCommand(RhinoDoc doc,RunMode mode){if(RelayPlugin.Client==null)return Result.Failure;var option=new GetOption();option.SetCommandPrompt("Allow Relay modeling for this connection? Default is read-only");option.AddOption("ReadOnly");option.AddOption("AllowModeling");option.AcceptNothing(true);var result=option.Get();RelayPlugin.Client.AllowEdits=(result==GetResult.Option&&option.OptionIndex()==2);RhinoApp.WriteLine(RelayPlugin.Client.AllowEdits?"Relay modeling enabled; explicit dryRun=false is still required.":"Relay is read-only.");option.Dispose();return Result.Success;} }

 sealed class RelayClient:IDisposable
 {
 internal const string Protocol="codex-relay-rhino-local/1"; internal const string Version="0.1.0-preview.1";
 /// <summary>
 /// generation is bumped on every connect, disconnect, stop and document change.
 /// authenticatedGeneration and authenticatedDocumentSerial are captured at the challenge, and
 /// clientProof is the value the peer must echo to finish authentication.
 /// </summary>
 CancellationTokenSource cancel; Task connectionTask; NamedPipeClientStream pipe; StreamWriter writer; volatile bool enabled,authenticated; string instanceId=Guid.NewGuid().ToString(); JObject instance; uint documentSerial; long generation,authenticatedGeneration; uint authenticatedDocumentSerial; string clientProof;
 /// <summary>
 /// seen maps accepted command ids to their deadlines for duplicate detection. cancelled marks ids
 /// the peer asked to cancel before Tick reaches them.
 /// </summary>
 readonly object sendLock=new object(); readonly ConcurrentQueue<JObject> commands=new ConcurrentQueue<JObject>(); readonly ConcurrentDictionary<string,DateTimeOffset> seen=new ConcurrentDictionary<string,DateTimeOffset>(); readonly ConcurrentDictionary<string,bool> cancelled=new ConcurrentDictionary<string,bool>();
 string documentPath=""; DateTime lastHeartbeat; internal volatile bool AllowEdits; string status="Stopped";
 internal string Status { get { return status+(AllowEdits?" / modeling allowed":" / read-only"); } }
 internal static string DataRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CodexRelayForRhino"); } }
 internal static string Hash(string value){using(var sha=SHA256.Create())return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));}
 static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Every start resets modeling permission to read-only and rebuilds the instance description
 /// before the pipe loop begins.
 /// </summary>
 internal void Start(){ if(enabled||(connectionTask!=null&&!connectionTask.IsCompleted))return; enabled=true;AllowEdits=false;cancel=new CancellationTokenSource();RefreshDocument();var cancellation=cancel.Token; connectionTask=Task.Run(()=>ConnectLoop(cancellation)); }
 /// <summary>
 /// Bumping generation makes any command still queued fail validation. Disposing the pipe under
 /// sendLock breaks the pending read and stops Send from writing to a closed stream.
 /// </summary>
 internal void Stop(){enabled=false;AllowEdits=false;authenticated=false;Interlocked.Increment(ref generation);if(cancel!=null)cancel.Cancel();lock(sendLock){if(pipe!=null)pipe.Dispose();writer=null;}JObject ignored;while(commands.TryDequeue(out ignored)){}cancelled.Clear();status="Stopped";}
 public void Dispose(){Stop();}
 /// <summary>
 /// A new instanceId is made on every refresh. The fingerprint hashes the lower-cased path, or
 /// "instanceId:serial" for an unsaved document, which has an empty path. documentSerial is added
 /// after the initializer so it is stored as a uint.
 /// </summary>
 void RefreshDocument(){var doc=RhinoDoc.ActiveDoc;instanceId=Guid.NewGuid().ToString();documentSerial=doc==null?0:doc.RuntimeSerialNumber;documentPath=doc==null?"":doc.Path??"";instance=new JObject{{"editorInstanceId",instanceId},{"projectFingerprint",Hash(documentPath.Length==0?instanceId+":"+documentSerial:documentPath.ToLowerInvariant())},{"projectName",doc==null?"No document":string.IsNullOrEmpty(doc.Name)?"Untitled.3dm":doc.Name},{"projectPath",documentPath},{"rhinoVersion",RhinoApp.Version.ToString()},{"pluginVersion",Version},{"processId",Process.GetCurrentProcess().Id},{"projectRole","unassigned"},{"capabilities",new JArray(ToolExecutor.Tools)}};instance["documentSerial"]=documentSerial;}
 /// <summary>
 /// A change of active document or path drops authentication and permission, bumps generation,
 /// rebuilds the instance and closes the pipe, so the reconnect re-authenticates with the new
 /// document. Work is skipped while a Rhino command is running. A heartbeat is sent after more than
 /// 10 seconds. Each failure is reported back under the same commandId, and the cancel flag is
 /// always removed.
 /// </summary>
 internal void Tick(){if(!enabled)return;var doc=RhinoDoc.ActiveDoc;if((doc==null?0:doc.RuntimeSerialNumber)!=documentSerial||(doc==null?"":doc.Path??"")!=documentPath){authenticated=false;AllowEdits=false;Interlocked.Increment(ref generation);RefreshDocument();lock(sendLock){if(pipe!=null)pipe.Dispose();}return;}if(!authenticated||Command.InCommand())return;if((DateTime.UtcNow-lastHeartbeat).TotalSeconds>10){Send("heartbeat",new JObject{{"editorInstanceId",instanceId}});lastHeartbeat=DateTime.UtcNow;}JObject command;if(!commands.TryDequeue(out command))return;var commandId=(string)command["commandId"];try{ValidateQueued(command,DateTimeOffset.UtcNow,Interlocked.Read(ref generation),doc==null?0:doc.RuntimeSerialNumber,authenticated,cancelled.ContainsKey(commandId));var result=ToolExecutor.Execute(doc,(string)command["toolName"],(JObject)command["arguments"],AllowEdits,instanceId);result["commandId"]=commandId;Send("plugin.command_result",result);}catch(Exception error){Send("plugin.command_result",new JObject{{"commandId",commandId},{"status","failed"},{"summary","Rhino operation failed"},{"errorCode","RHINO_OPERATION_FAILED"},{"errorMessage",SafeError(error)}});}finally{bool ignored;cancelled.TryRemove(commandId,out ignored);}}
 /// <summary>
 /// Compares every character regardless of where a mismatch occurs. For "ab" against "ac", the ORed
 /// XOR differences give 1, so the result is false. A null input or a length mismatch returns false
 /// at once.
 /// </summary>
 static bool SameProof(string given,string expected){if(given==null||given.Length!=expected.Length)return false;int difference=0;for(int i=0;i<given.Length;i++)difference|=given[i]^expected[i];return difference==0;}
 /// <summary>
 /// Only argument and invalid-operation messages reach the peer, cut to 300 characters. Any other
 /// exception is reported by its type name only.
 /// </summary>
 static string SafeError(Exception error){if(error is ArgumentException||error is InvalidOperationException)return error.Message.Length<=300?error.Message:error.Message.Substring(0,300);return "Rhino operation failed ("+error.GetType().Name+"); inspect the model and retry manually.";}
 /// <summary>
 /// Checks run in a fixed order: connection and generation first, then deadline and cancellation,
 /// then document. A current serial of 0 means no document is open, so every command is rejected.
 /// </summary>
 internal static void ValidateQueued(JObject command,DateTimeOffset now,long currentGeneration,uint currentDocument,bool connected,bool wasCancelled){if(!connected||(long)command["connectionGeneration"]!=currentGeneration)throw new InvalidOperationException("Connection changed; operation cancelled");if(DateTimeOffset.Parse((string)command["deadline"])<=now||wasCancelled)throw new InvalidOperationException("Operation cancelled or expired");if(currentDocument==0||(uint)command["documentSerial"]!=currentDocument)throw new InvalidOperationException("Active document changed; operation cancelled");}
 async Task ConnectLoop(CancellationToken cancellation)
 {
 while(!cancellation.IsCancellationRequested)
 {
 try
 {
 // The secret is re-read on every attempt. An environment override names the pipe; otherwise it is
 // the first 16 hex characters of the user-name hash. A full "\\.\pipe\" path has its 9-character
 // prefix removed.
 status="Waiting for Relay Windows client"; byte[] secret=ReadSecret(); string pipeName=Environment.GetEnvironmentVariable("CODEX_RELAY_RHINO_PIPE")??Environment.GetEnvironmentVariable("CODEX_RELAY_RHINO_PIPE_NAME")??"codex-relay-for-rhino-"+Hash(Environment.UserName).Substring(0,16); if(pipeName.StartsWith("\\\\.\\pipe\\",StringComparison.OrdinalIgnoreCase))pipeName=pipeName.Substring(9); NamedPipeClientStream candidate=new NamedPipeClientStream(".",pipeName,PipeDirection.InOut,PipeOptions.Asynchronous);
 try
 {
 // pipe is stored so Stop and Tick can dispose it and end the read. Bytes accumulate until byte 10
 // (newline). Each line is parsed with date parsing off, so deadline stays a raw string. A line
 // over 1,048,576 bytes, or any exception from Handle, drops the connection.
 pipe=candidate;await candidate.ConnectAsync(3000,cancellation).ConfigureAwait(false); lock(sendLock){writer=new StreamWriter(candidate,new UTF8Encoding(false),4096,true){AutoFlush=true};}byte[] buffer=new byte[8192];List<byte> line=new List<byte>();authenticated=false;clientProof=null;Interlocked.Increment(ref generation);while(!cancellation.IsCancellationRequested&&candidate.IsConnected){int read=await candidate.ReadAsync(buffer,0,buffer.Length,cancellation).ConfigureAwait(false);if(read==0)break;for(int i=0;i<read;i++){if(buffer[i]==10){string text=Encoding.UTF8.GetString(line.ToArray());line.Clear();Handle(JObject.Load(new Newtonsoft.Json.JsonTextReader(new StringReader(text)){DateParseHandling=Newtonsoft.Json.DateParseHandling.None}),secret);}else{line.Add(buffer[i]);if(line.Count>1048576)throw new IOException("Message too large");}}}
 }
 finally {if(candidate!=null)candidate.Dispose();}
 }
 catch(OperationCanceledException){break;}catch(Exception){ if(enabled)status="Disconnected; waiting for authenticated local client";}
 finally{authenticated=false;AllowEdits=false;Interlocked.Increment(ref generation);lock(sendLock){writer=null;}}
 // Waits 2 seconds between attempts, including after a connect timeout; cancellation ends the wait
 // early and the loop condition then exits.
 try{await Task.Delay(2000,cancellation).ConfigureAwait(false);}catch(OperationCanceledException){}
 }
 }
 /// <summary>
 /// Uses the environment variable when it is set, otherwise the secret file under DataRoot. Fewer
 /// than 32 bytes throws, and the loop retries after its delay.
 /// </summary>
 static byte[] ReadSecret(){ string raw=Environment.GetEnvironmentVariable("CODEX_RELAY_RHINO_LOCAL_SECRET"); byte[] value=string.IsNullOrEmpty(raw)?File.ReadAllBytes(Path.Combine(DataRoot,"local-ipc-secret")):Encoding.UTF8.GetBytes(raw); if(value.Length<32)throw new IOException("Local secret unavailable");return value; }
 void Handle(JObject message,byte[] secret)
 {
 // Each message must carry the exact protocol string and an object payload; any violation throws
 // and closes the connection.
 if((string)message["protocolVersion"]!=Protocol)throw new IOException("Protocol mismatch");var type=(string)message["type"];var payload=message["payload"] as JObject;if(payload==null)throw new IOException("Invalid payload");
 if(type=="client.challenge")
 {
  // The nonce must be 1 to 128 characters from a restricted set, so it cannot break the
  // newline-separated proof material.
  var nonce=(string)payload["nonce"];if(nonce==null||!Regex.IsMatch(nonce,"^[a-zA-Z0-9_.:-]{1,128}$"))throw new IOException("Invalid nonce");
  // The proof signs the protocol, nonce and instance id. The expected peer proof signs the same
  // material prefixed with "client\n", so neither side's proof can be replayed as the other's.
  var snapshot=(JObject)instance.DeepClone();string material=Protocol+"\n"+nonce+"\n"+(string)snapshot["editorInstanceId"];string proof;using(var hmac=new HMACSHA256(secret)){proof=Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(material)));clientProof=Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes("client\n"+material)));}
  // Commands accepted on this connection are stamped with these values. A later document change or
  // reconnect therefore fails ValidateQueued.
  authenticatedGeneration=Interlocked.Read(ref generation);authenticatedDocumentSerial=(uint)snapshot["documentSerial"];
  Send("plugin.authenticate",new JObject{{"nonce",nonce},{"instance",snapshot},{"proof",proof}});return;
 }
 // The peer's proof is accepted only after this connection has issued a challenge.
 if(type=="client.authenticated"){if(clientProof==null||!SameProof((string)payload["proof"],clientProof))throw new IOException("Authentication failed");authenticated=true;status="Connected to Relay";return;}
 if(type=="client.authentication_failed")throw new IOException("Authentication failed");
 // Every message type below requires completed authentication; anything earlier drops the
 // connection.
 if(!authenticated)throw new IOException("Authentication required");
 // Only ids still in seen can be flagged, so unknown or expired ids are ignored.
 if(type=="client.cancel"){var id=(string)payload["commandId"];if(id!=null&&seen.ContainsKey(id))cancelled[id]=true;return;}
 if(type=="heartbeat")return;
 if(type!="client.command")throw new IOException("Unknown message");
 // Expired seen entries are pruned first. Acceptance requires a GUID id, a deadline in the range
 // (now, now+6 minutes], an arguments object and a known tool. Fewer than 2048 tracked ids, fewer
 // than 64 queued commands, and an id not already seen are also required. Each command gets an ack
 // either way.
 string commandId=(string)payload["commandId"];Guid parsedId;DateTimeOffset deadline;if(!Guid.TryParse(commandId,out parsedId)||!DateTimeOffset.TryParse((string)payload["deadline"],out deadline))throw new IOException("Invalid command");var now=DateTimeOffset.UtcNow;foreach(var old in seen.Where(p=>p.Value<=now).ToArray()){DateTimeOffset ignored;seen.TryRemove(old.Key,out ignored);bool ignoredCancel;cancelled.TryRemove(old.Key,out ignoredCancel);}var arguments=payload["arguments"] as JObject;bool accepted=deadline>now&&deadline<=now.AddMinutes(6)&&arguments!=null&&ToolExecutor.Tools.Contains((string)payload["toolName"])&&seen.Count<2048&&commands.Count<64&&seen.TryAdd(commandId,deadline);Send("plugin.command_ack",new JObject{{"commandId",commandId},{"accepted",accepted},{"errorCode",accepted?(JToken)null:"RHINO_COMMAND_REJECTED"},{"errorMessage",accepted?(JToken)null:"Invalid, duplicate, expired or queued command limit reached"}});if(accepted){payload["documentSerial"]=authenticatedDocumentSerial;payload["connectionGeneration"]=authenticatedGeneration;commands.Enqueue(payload);}
 }
 void Send(string type,JObject payload)
 {
 // A result over the 1 MiB limit throws InvalidOperationException. Inside Tick this becomes a
 // failed result whose message passes through SafeError unchanged. A write failure only clears
 // authenticated.
 JObject envelope=new JObject{{"protocolVersion",Protocol},{"type",type},{"messageId",Guid.NewGuid().ToString()},{"timestamp",DateTimeOffset.UtcNow.ToString("o")},{"payload",payload}};string json=envelope.ToString(Newtonsoft.Json.Formatting.None);if(Encoding.UTF8.GetByteCount(json)>1048576)throw new InvalidOperationException("Result exceeds the local message limit; narrow the request");lock(sendLock)try{if(writer!=null)writer.WriteLine(json);}catch(IOException){ authenticated=false; }catch(ObjectDisposedException){authenticated=false;}}
 }
}
