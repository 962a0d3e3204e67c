/*
 * Tests the plug-in's RelayClient against RelayPeer over a named pipe whose name is unique to each
 * test, with the pipe and the secret handed to the client through environment variables. Connect
 * starts the peer, starts the client and waits for its plugin.authenticate. Next, Ack and Result
 * then read the peer's Messages queue, which records every parsed message the peer receives, and
 * Result also calls client.Tick between polls. Dispose stops the client, cancels the peer's serve
 * loop and clears both variables.
 */
using System; using System.Collections.Concurrent; using System.IO; using System.IO.Pipes; using System.Text; using System.Threading; using CodexRelay; using Newtonsoft.Json.Linq; using Rhino; using Rhino.DocObjects; using Rhino.Geometry; using Xunit; using Environment = System.Environment;
namespace CodexRelayRhino.Tests {
  public class RelayTests : IDisposable {
    const string Secret="relay-test-secret-0123456789abcdef"; readonly string pipe="codex-relay-test-"+Guid.NewGuid().ToString("N"); readonly CancellationTokenSource cancel=new CancellationTokenSource(); readonly RelayClient client; RelayPeer relay;
    public RelayTests(){
      // The client gets the pipe name with the \\.\pipe\ prefix while the peer is built with the
      // bare name, so a connection relies on the client stripping that prefix, as
      // RelayPeer.PipeName does.
      Environment.SetEnvironmentVariable("CODEX_RELAY_RHINO_PIPE","\\\\.\\pipe\\"+pipe); Environment.SetEnvironmentVariable("CODEX_RELAY_RHINO_LOCAL_SECRET",Secret);
      RhinoDoc.ActiveDoc=RhinoDoc.CreateHeadless(null); RhinoDoc.ActiveDoc.Objects.Add(new Rhino.Geometry.Point(Point3d.Origin),new ObjectAttributes{Name="Marker"}); client=new RelayClient();
    }
    public void Dispose(){ client.Stop(); cancel.Cancel(); Environment.SetEnvironmentVariable("CODEX_RELAY_RHINO_PIPE",null); Environment.SetEnvironmentVariable("CODEX_RELAY_RHINO_LOCAL_SECRET",null); }
    /// <summary>
    /// Serve is not awaited: it returns at its first await and keeps accepting connections in the
    /// background until Dispose cancels the token. The peer queues plugin.authenticate only after
    /// checking it, so when Connect returns, Instance is already set after a good proof or still
    /// null after a bad one.
    /// </summary>
    void Connect(string secret=Secret){ relay=new RelayPeer(pipe,Encoding.UTF8.GetBytes(secret)){Messages=new BlockingCollection<JObject>()}; relay.Serve(cancel.Token); client.Start(); Next("plugin.authenticate"); }
    /// <summary>
    /// Messages of other types are dropped. Each take waits up to 10 seconds, and the
    /// TimeoutException names the type that never came.
    /// </summary>
    JObject Next(string type){ JObject m; while(relay.Messages.TryTake(out m,10000))if((string)m["type"]==type)return (JObject)m["payload"]; throw new TimeoutException(type); }
    JObject Result(){ for(int i=0;i<200;i++){ client.Tick(); JObject m; if(relay.Messages.TryTake(out m,50)&&(string)m["type"]=="plugin.command_result")return (JObject)m["payload"]; } throw new TimeoutException("result"); }
    /// <summary>
    /// A negative minutes value gives a deadline that has already passed, and a given id lets a
    /// test send a command id again.
    /// </summary>
    JObject Ack(string tool,int minutes=5,string id=null){ var commandId=relay.Command(tool,new JObject(),DateTimeOffset.Now.AddMinutes(minutes),id); var ack=Next("plugin.command_ack"); Assert.Equal(commandId,(string)ack["commandId"]); return ack; }
    /// <summary>
    /// Polls every 50 ms, up to 200 times or about 10 seconds, then asserts once more so that a
    /// timeout fails the test.
    /// </summary>
    void WaitFor(Func<bool> done){ for(int i=0;i<200&&!done();i++)Thread.Sleep(50); Assert.True(done()); }

    [Fact] public void AuthenticatedCommandIsAcknowledgedAndRun(){
      // The peer's Instance holds the documentSerial the plug-in sent, which must equal the active
      // document's RuntimeSerialNumber.
      Connect(); WaitFor(()=>client.Status.StartsWith("Connected")); Assert.Equal(RhinoDoc.ActiveDoc.RuntimeSerialNumber,(uint)relay.Instance["documentSerial"]);
      var ack=Ack("rhino_get_document"); Assert.True((bool)ack["accepted"]);
      // objectCount is 1 because the constructor added only the Marker point.
      var result=Result(); Assert.Equal((string)ack["commandId"],(string)result["commandId"]); Assert.Equal("succeeded",(string)result["status"]); Assert.Equal(1,(int)result["data"]["objectCount"]);
    }
    [Fact] public void WrongSecretIsRefusedAndNoCommandRuns(){
      Connect("another-secret-0123456789abcdefgh"); Assert.Null(relay.Instance); WaitFor(()=>client.Status.StartsWith("Disconnected"));
      // After the refusal the peer drops the connection, so the command finds either no connection
      // or a new one that is not yet authenticated. The ticks give the client a second to act
      // anyway. Any message left must be another plugin.authenticate, such as one from a reconnect
      // attempt.
      relay.Command("rhino_get_document",new JObject(),DateTimeOffset.Now.AddMinutes(5)); for(int i=0;i<20;i++){ client.Tick(); Thread.Sleep(50); }
      JObject m; while(relay.Messages.TryTake(out m))Assert.Equal("plugin.authenticate",(string)m["type"]);
    }
    [Fact] public void PeerWithoutTheSecretCannotAuthenticate(){
      using(var server=new NamedPipeServerStream(pipe,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous)){
        // The test plays the relay side without the secret. It sends a challenge with nonce n,
        // reads the client's answer, then claims authentication with a proof that cannot match,
        // after which the client must drop to Disconnected.
        client.Start(); server.WaitForConnection(); var reader=new StreamReader(server); var writer=new StreamWriter(server){AutoFlush=true};
        writer.WriteLine("{\"protocolVersion\":\""+RelayPeer.Protocol+"\",\"type\":\"client.challenge\",\"payload\":{\"nonce\":\"n\"}}"); reader.ReadLine();
        writer.WriteLine("{\"protocolVersion\":\""+RelayPeer.Protocol+"\",\"type\":\"client.authenticated\",\"payload\":{\"proof\":\"guess\"}}"); WaitFor(()=>client.Status.StartsWith("Disconnected"));
      }
    }
    [Fact] public void UtcDeadlineIsAcceptedInAnotherTimeZone(){
      // TZ moves local time to New York, and clearing the cache makes TimeZoneInfo read it again.
      // Command still sends the deadline in UTC with a trailing Z, so the test checks that such a
      // deadline is accepted when local time is not UTC.
      var zone=Environment.GetEnvironmentVariable("TZ"); Environment.SetEnvironmentVariable("TZ","America/New_York"); TimeZoneInfo.ClearCachedData();
      try{ Connect(); Assert.True((bool)Ack("rhino_get_document")["accepted"]); Assert.Equal("succeeded",(string)Result()["status"]); }
      finally{ Environment.SetEnvironmentVariable("TZ",zone); TimeZoneInfo.ClearCachedData(); }
    }
    [Fact] public void UnknownExpiredOrRepeatedCommandsAreNotAccepted(){
      Connect(); var first=Ack("rhino_get_document"); Assert.True((bool)first["accepted"]);
      // The three refusals are an unknown tool name, a deadline one minute in the past and a
      // repeat of the first command's id; each carries RHINO_COMMAND_REJECTED.
      foreach(var ack in new[]{Ack("rhino_format_disk"),Ack("rhino_get_document",-1),Ack("rhino_get_document",5,(string)first["commandId"])}){ Assert.False((bool)ack["accepted"]); Assert.Equal("RHINO_COMMAND_REJECTED",(string)ack["errorCode"]); }
    }
    [Fact] public void CommandCancelledBeforeTickFails(){
      // No Tick runs between queuing and cancelling. The second Ack, for a rejected tool, works as
      // a barrier: messages on the pipe arrive in order, so once its ack comes back the client has
      // read the cancel sent before it.
      Connect(); var id=(string)Ack("rhino_get_document")["commandId"]; relay.Cancel(id); Ack("rhino_format_disk");
      var result=Result(); Assert.Equal(id,(string)result["commandId"]); Assert.Equal("failed",(string)result["status"]); Assert.Equal("Operation cancelled or expired",(string)result["errorMessage"]);
    }
    [Fact] public void CommandQueuedBeforeDocumentChangeFails(){
      // Replacing the active document and ticking makes the client announce the new document.
      // Instance changes only on a plugin.authenticate, so the wait ends once one of them carries
      // the new serial.
      Connect(); var id=(string)Ack("rhino_get_document")["commandId"]; var opened=RhinoDoc.ActiveDoc=RhinoDoc.CreateHeadless(null); client.Tick();
      WaitFor(()=>relay.Instance!=null&&(uint)relay.Instance["documentSerial"]==opened.RuntimeSerialNumber);
      // The command queued against the first document then fails with a message that mentions
      // cancelled.
      var result=Result(); Assert.Equal(id,(string)result["commandId"]); Assert.Equal("failed",(string)result["status"]); Assert.Contains("cancelled",(string)result["errorMessage"]);
    }
  }
}
