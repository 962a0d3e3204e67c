/*
 * Runs the plug-in's typed commands through the Host class and checks the text they print and the
 * relay client's Status and AllowEdits. xUnit builds a new instance for each test, so each test
 * gets a new Host that loads the plug-in's own assembly with an untitled document while console
 * output goes into a buffer. Dispose runs Exit, which shuts the plug-in down, and then restores
 * the console.
 */
using System; using System.IO; using System.Threading; using CodexRelayRhino; using RhinoHost; using Xunit;
namespace CodexRelayRhino.Tests {
  public class CommandTests : IDisposable {
    readonly TextWriter console=Console.Out; readonly TextReader keyboard=Console.In; readonly StringWriter output=new StringWriter(); readonly Host rhino;
    public CommandTests(){ Console.SetOut(output); rhino=new Host(typeof(RelayPlugin).Assembly.Location,null); }
    public void Dispose(){ rhino.Run("Exit"); Console.SetOut(console); Console.SetIn(keyboard); }
    /// <summary>
    /// The typed text becomes Console.In, which GetOption.Get reads for prompt answers.
    /// AllowModeling plus a newline picks that option, and a bare newline gives an empty line. The
    /// default empty text ends input at once, so a prompt sees null and cancels. The buffer is
    /// cleared first, so the returned text holds only this command's output.
    /// </summary>
    string Run(string command,string typed=""){ Console.SetIn(new StringReader(typed)); output.GetStringBuilder().Clear(); rhino.Run(command); return output.ToString(); }

    /// <summary>
    /// An unknown name falls through to the host's fallback, which prints Unknown command followed
    /// by the name.
    /// </summary>
    [Fact] public void StatusIsReadOnlyAfterLoad(){ Assert.Contains("read-only",Run("CodexRelayStatus")); Assert.Contains("Unknown command: CodexRelayNope",Run("CodexRelayNope")); }
    [Fact] public void AllowEditsAsksAndDefaultsToReadOnly(){
      Assert.Contains("modeling enabled",Run("CodexRelayAllowEdits","AllowModeling\n")); Assert.True(RelayPlugin.Client.AllowEdits); Assert.EndsWith("modeling allowed",RelayPlugin.Client.Status);
      // A bare newline answers the prompt with nothing, and the relay goes back to read-only.
      Assert.Contains("Relay is read-only",Run("CodexRelayAllowEdits","\n")); Assert.False(RelayPlugin.Client.AllowEdits);
    }
    [Fact] public void StopClearsModelingPermission(){ Run("CodexRelayAllowEdits","AllowModeling\n"); Run("CodexRelayStop"); Assert.Equal("Stopped / read-only",RelayPlugin.Client.Status); Assert.False(RelayPlugin.Client.AllowEdits); }
    [Fact] public void StartConnectsAgainAfterStop(){
      // Start is reissued up to 100 times, 50 ms apart, about five seconds in all, until Status no
      // longer begins with Stopped.
      Run("CodexRelayStop"); for(int i=0;i<100&&RelayPlugin.Client.Status.StartsWith("Stopped");i++){ Run("CodexRelayStart"); Thread.Sleep(50); }
      Assert.Matches("(?i)waiting",RelayPlugin.Client.Status);
    }
  }
}
