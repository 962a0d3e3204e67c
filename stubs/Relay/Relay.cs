// Stand-in for the Codex Relay Windows client, the other end of the plug-in's named pipe (not in this repository): it serves the
// pipe, challenges the plug-in to prove the shared local secret (HMAC-SHA256), proves it back, sends the tool commands typed as
// JSON and prints every message that comes back.
using System; using System.Collections.Concurrent; using System.IO; using System.IO.Pipes; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace CodexRelay {
  public sealed class RelayPeer {
    public const string Protocol="codex-relay-rhino-local/1";
    readonly string pipeName; readonly byte[] secret; readonly object sendLock=new object(); StreamWriter writer;
    public volatile JObject Instance; public BlockingCollection<JObject> Messages;
    public RelayPeer(string pipeName,byte[] secret){ this.pipeName=pipeName; this.secret=secret; }
    static string Hex(byte[] bytes){ return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }
    public static string PipeName(){
      var name=Environment.GetEnvironmentVariable("CODEX_RELAY_RHINO_PIPE")??Environment.GetEnvironmentVariable("CODEX_RELAY_RHINO_PIPE_NAME");
      if(name==null)using(var sha=SHA256.Create())name="codex-relay-for-rhino-"+Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.UserName))).Substring(0,16);
      return name.StartsWith("\\\\.\\pipe\\",StringComparison.OrdinalIgnoreCase)?name.Substring(9):name;
    }
    public static byte[] Secret(){
      var raw=Environment.GetEnvironmentVariable("CODEX_RELAY_RHINO_LOCAL_SECRET"); if(!string.IsNullOrEmpty(raw))return Encoding.UTF8.GetBytes(raw);
      var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CodexRelayForRhino"); var path=Path.Combine(dir,"local-ipc-secret");
      if(!File.Exists(path)){ var fresh=new byte[32]; using(var random=RandomNumberGenerator.Create())random.GetBytes(fresh); Directory.CreateDirectory(dir); File.WriteAllBytes(path,fresh); }
      return File.ReadAllBytes(path);
    }
    public async Task Serve(CancellationToken cancellation){
      while(!cancellation.IsCancellationRequested){
        using(var pipe=new NamedPipeServerStream(pipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous))
        using(cancellation.Register(pipe.Dispose)){
          try{
            await pipe.WaitForConnectionAsync(cancellation).ConfigureAwait(false); var reader=new StreamReader(pipe,new UTF8Encoding(false));
            lock(sendLock)writer=new StreamWriter(pipe,new UTF8Encoding(false)){AutoFlush=true};
            var nonce=Guid.NewGuid().ToString("N"); Send("client.challenge",new JObject{{"nonce",nonce}}); string line;
            while((line=await reader.ReadLineAsync().ConfigureAwait(false))!=null){
              var message=JObject.Parse(line); var payload=(JObject)message["payload"];
              if((string)message["type"]=="plugin.authenticate"){
                var instance=(JObject)payload["instance"]; var material=Protocol+"\n"+nonce+"\n"+(string)instance["editorInstanceId"]; string proof,clientProof;
                using(var hmac=new HMACSHA256(secret)){ proof=Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(material))); clientProof=Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes("client\n"+material))); }
                if((string)payload["nonce"]!=nonce||(string)payload["proof"]!=proof){ Send("client.authentication_failed",new JObject()); Console.WriteLine("Authentication refused"); if(Messages!=null)Messages.Add(message); break; }
                Instance=instance; Send("client.authenticated",new JObject{{"proof",clientProof}}); Console.WriteLine("Authenticated: "+instance["projectName"]+", document "+instance["documentSerial"]+", capabilities "+instance["capabilities"].ToString(Formatting.None));
              } else Console.WriteLine(line);
              if(Messages!=null)Messages.Add(message);
            }
          }catch(Exception error) when(error is IOException||error is ObjectDisposedException||error is OperationCanceledException||error is JsonException){}
          finally{ Instance=null; lock(sendLock)writer=null; }
        }
        Console.WriteLine("Rhino disconnected; waiting for the next connection");
      }
    }
    void Send(string type,JObject payload){
      var envelope=new JObject{{"protocolVersion",Protocol},{"type",type},{"messageId",Guid.NewGuid().ToString()},{"timestamp",DateTimeOffset.UtcNow.ToString("o")},{"payload",payload}};
      lock(sendLock){ if(writer==null){ Console.WriteLine("Rhino is not connected"); return; } try{ writer.WriteLine(envelope.ToString(Formatting.None)); }catch(IOException){ writer=null; } }
    }
    public string Command(string toolName,JObject arguments,DateTimeOffset deadline,string commandId=null){
      commandId=commandId??Guid.NewGuid().ToString(); Send("client.command",new JObject{{"commandId",commandId},{"toolName",toolName},{"arguments",arguments},{"deadline",deadline.UtcDateTime.ToString("o")}}); return commandId;
    }
    public void Cancel(string commandId){ Send("client.cancel",new JObject{{"commandId",commandId}}); }
    static void Main(){
      var relay=new RelayPeer(PipeName(),Secret()); Task.Run(()=>relay.Serve(CancellationToken.None)); Console.WriteLine("Relay serving pipe "+relay.pipeName); string line;
      while((line=Console.ReadLine())!=null){
        line=line.Trim(); if(line.Length==0)continue;
        if(line.StartsWith("cancel ",StringComparison.OrdinalIgnoreCase)){ relay.Cancel(line.Substring(7).Trim()); continue; }
        try{ var input=JObject.Parse(line); Console.WriteLine("commandId "+relay.Command((string)input["toolName"],input["arguments"] as JObject??new JObject(),DateTimeOffset.Now.AddMinutes(5))); }
        catch(JsonException){ Console.WriteLine("Type a JSON command such as {\"toolName\":\"rhino_get_document\",\"arguments\":{}} or cancel <commandId>"); }
      }
    }
  }
}
