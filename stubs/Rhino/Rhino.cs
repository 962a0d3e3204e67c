// Stand-in for Rhino 7, the CAD host program (not rebuilt here): it opens a model, loads a plug-in assembly and calls its
// OnLoad, runs the plug-in's commands typed at its Command: prompt, and raises RhinoApp.Idle while no typed line waits.
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Threading; using Rhino; using Rhino.Commands; using Rhino.PlugIns;
namespace RhinoHost {
  public sealed class Host {
    readonly PlugIn plugin; readonly Dictionary<string,Command> commands;
    public Host(string assemblyPath,string modelPath){
      if(!Open(modelPath))throw new InvalidOperationException("Could not open "+modelPath);
      var types=Assembly.LoadFrom(assemblyPath).GetTypes().Where(t=>!t.IsAbstract).ToArray(); string error="";
      // Rhino loads a plug-in according to its LoadTime, either at startup or when first needed,
      // but this host always loads it while the Host is being built.
      plugin=(PlugIn)Activator.CreateInstance(types.First(t=>t.IsSubclassOf(typeof(PlugIn)))); if(plugin.Load(ref error)!=LoadReturnCode.Success)throw new InvalidOperationException("Plug-in failed to load: "+error);
      commands=types.Where(t=>t.IsSubclassOf(typeof(Command))).Select(t=>(Command)Activator.CreateInstance(t)).ToDictionary(c=>c.EnglishName,StringComparer.OrdinalIgnoreCase);
    }
    static bool Open(string path){ var doc=path==null?RhinoDoc.CreateHeadless(null):RhinoDoc.OpenHeadless(path); if(doc!=null)RhinoDoc.ActiveDoc=doc; return doc!=null; }
    public bool Run(string line){
      line=line.Trim(); Command command; if(line.Length==0)return true;
      if(line.Equals("Exit",StringComparison.OrdinalIgnoreCase)){ plugin.Shutdown(); return false; }
      // Only the plug-in's commands and Exit, SelAll and Open are known here, while Rhino runs its
      // whole command set; any other name only prints Unknown command.
      if(commands.TryGetValue(line,out command))command.Run(RhinoDoc.ActiveDoc);
      else if(line.Equals("SelAll",StringComparison.OrdinalIgnoreCase)){ foreach(var o in RhinoDoc.ActiveDoc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject))o.Select(true); }
      else if(line.StartsWith("Open ",StringComparison.OrdinalIgnoreCase)){ var path=line.Substring(5).Trim().Trim('"'); RhinoApp.WriteLine(File.Exists(path)&&Open(path)?"Opened "+RhinoDoc.ActiveDoc.Name:"Could not open "+path); }
      else RhinoApp.WriteLine("Unknown command: "+line);
      return true;
    }
    sealed class TypedLines : TextReader { internal readonly BlockingCollection<string> Lines=new BlockingCollection<string>(); public override string ReadLine(){ string line; return Lines.TryTake(out line,Timeout.Infinite)?line:null; } }
    static int Main(string[] args){
      if(args.Length<1){ Console.WriteLine("Usage: mono Rhino.exe <plug-in assembly> [model.3dm]"); return 2; }
      Host host; try{ host=new Host(args[0],args.Length>1?args[1]:null); }catch(Exception error){ Console.WriteLine(error.Message); return 1; }
      var typed=new TypedLines(); var stdin=Console.In; new Thread(()=>{ string line; while((line=stdin.ReadLine())!=null)typed.Lines.Add(line); typed.Lines.CompleteAdding(); }){IsBackground=true}.Start(); Console.SetIn(typed);
      Console.Write("Command: ");
      while(true){ string line; if(!typed.Lines.TryTake(out line,50)){ if(typed.Lines.IsCompleted){ host.Run("Exit"); return 0; } RhinoApp.RaiseIdle(); continue; } if(!host.Run(line))return 0; Console.Write("Command: "); }
    }
  }
}
