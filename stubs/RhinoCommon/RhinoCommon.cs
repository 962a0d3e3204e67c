// Stand-in for RhinoCommon, the API of the Rhino 7 host (a CAD program that is not rebuilt here): only the members that the
// plug-in and the Rhino.exe stand-in call. Geometry, Layer, ObjectAttributes and File3dm come from the real Rhino3dm package;
// the document keeps its objects in memory, and views render nothing (a capture is a blank bitmap of the size asked for).
using System; using System.Collections; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Threading; using Rhino.Commands; using Rhino.Display; using Rhino.DocObjects; using Rhino.DocObjects.Tables; using Rhino.FileIO; using Rhino.Geometry;
namespace Rhino {
  public static class RhinoApp {
    public static event EventHandler Idle;
    public static Version Version { get { return new Version(7,0,0,0); } }
    public static void WriteLine(string message){ Console.WriteLine(message); }
    public static void RaiseIdle(){ var idle=Idle; if(idle!=null)idle(null,EventArgs.Empty); } // host side: Rhino raises Idle when no input waits
  }
  public sealed class RhinoDoc {
    static int serials; readonly Stack<List<Action>> undo=new Stack<List<Action>>(); List<Action> record; uint undoSerial;
    public static RhinoDoc ActiveDoc { get; set; }
    public string Name { get; private set; } public string Path { get; private set; } public uint RuntimeSerialNumber { get; private set; }
    public UnitSystem ModelUnitSystem { get; set; } public double ModelAbsoluteTolerance { get; set; } public double ModelAngleToleranceRadians { get; set; } public bool Modified { get; set; }
    public ObjectTable Objects { get; private set; } public LayerTable Layers { get; private set; } public ViewTable Views { get; private set; }
    RhinoDoc(){ RuntimeSerialNumber=(uint)Interlocked.Increment(ref serials); Path=""; Objects=new ObjectTable(this); Layers=new LayerTable(); Views=new ViewTable(); ModelUnitSystem=UnitSystem.Millimeters; ModelAbsoluteTolerance=0.001; ModelAngleToleranceRadians=Math.PI/180; }
    /// <summary>
    /// The template path is ignored, so the document always starts with one Default layer and the
    /// constructor's millimetre settings; Rhino builds a headless document from the given template
    /// file.
    /// </summary>
    public static RhinoDoc CreateHeadless(string file3dmTemplatePath){ var doc=new RhinoDoc(); doc.Layers.Add(new Layer{Name="Default"}); return doc; }
    public static RhinoDoc OpenHeadless(string path){
      var file=File3dm.Read(path); if(file==null)return null;
      var doc=new RhinoDoc{Path=System.IO.Path.GetFullPath(path),Name=System.IO.Path.GetFileName(path),ModelUnitSystem=file.Settings.ModelUnitSystem,ModelAbsoluteTolerance=file.Settings.ModelAbsoluteTolerance,ModelAngleToleranceRadians=file.Settings.ModelAngleToleranceRadians};
      foreach(var l in file.AllLayers)doc.Layers.Add(l); if(doc.Layers.Count==0)doc.Layers.Add(new Layer{Name="Default"});
      foreach(var o in file.Objects)doc.Objects.Add(o.Id,o.Geometry.Duplicate(),o.Attributes.Duplicate()); doc.Modified=false; return doc;
    }
    public uint BeginUndoRecord(string description){ record=new List<Action>(); return ++undoSerial; }
    public bool EndUndoRecord(uint undoRecordSerialNumber){ if(record!=null&&record.Count>0)undo.Push(record); record=null; return true; }
    public bool Undo(){ if(undo.Count==0)return false; var actions=undo.Pop(); for(int i=actions.Count-1;i>=0;i--)actions[i](); Modified=true; return true; }
    internal void Changed(Action revert){ Modified=true; if(record!=null)record.Add(revert); }
  }
}
namespace Rhino.DocObjects {
  public sealed class RhinoObject {
    bool selected;
    public Guid Id { get; internal set; } public GeometryBase Geometry { get; internal set; } public ObjectAttributes Attributes { get; internal set; }
    public ObjectType ObjectType { get { return Geometry.ObjectType; } } public string Name { get { return Attributes.Name; } }
    public bool IsLocked { get { return Attributes.Mode==ObjectMode.Locked; } } public bool IsHidden { get { return Attributes.Mode==ObjectMode.Hidden; } }
    /// <summary>
    /// Always false here, while Rhino sets it for objects that come from reference models.
    /// </summary>
    public bool IsReference { get { return false; } } public bool IsDeleted { get; internal set; }
    public bool Select(bool on){ selected=on&&!IsDeleted; return true; } internal bool IsSelected { get { return selected&&!IsDeleted; } }
  }
}
namespace Rhino.DocObjects.Tables {
  public sealed class ObjectTable {
    readonly RhinoDoc doc; readonly List<RhinoObject> objects=new List<RhinoObject>();
    internal ObjectTable(RhinoDoc doc){ this.doc=doc; }
    public int Count { get { return objects.Count(o=>!o.IsDeleted); } }
    public RhinoObject FindId(Guid id){ return objects.FirstOrDefault(o=>o.Id==id); }
    /// <summary>
    /// Both flags are ignored, so every selected object that is not deleted is returned.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights,bool includeGrips){ return objects.Where(o=>o.IsSelected).ToArray(); }
    public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter){ return objects.Where(o=>!o.IsDeleted&&(o.ObjectType&typeFilter)!=0).ToArray(); }
    public Guid Add(GeometryBase geometry,ObjectAttributes attributes){ return Add(Guid.NewGuid(),geometry.Duplicate(),attributes.Duplicate()); }
    internal Guid Add(Guid id,GeometryBase geometry,ObjectAttributes attributes){ var o=new RhinoObject{Id=id,Geometry=geometry,Attributes=attributes}; objects.Add(o); doc.Changed(()=>o.IsDeleted=true); return id; }
    public Guid Transform(Guid objectId,Transform xform,bool deleteOriginal){
      var o=FindId(objectId); if(o==null||o.IsDeleted)return Guid.Empty; var old=o.Geometry; var moved=old.Duplicate(); if(!moved.Transform(xform))return Guid.Empty;
      if(!deleteOriginal)return Add(Guid.NewGuid(),moved,o.Attributes.Duplicate()); o.Geometry=moved; doc.Changed(()=>o.Geometry=old); return o.Id;
    }
    public bool Delete(Guid objectId,bool quiet){ var o=FindId(objectId); if(o==null||o.IsDeleted)return false; o.IsDeleted=true; doc.Changed(()=>o.IsDeleted=false); return true; }
    public bool ModifyAttributes(Guid objectId,ObjectAttributes newAttributes,bool quiet){ var o=FindId(objectId); if(o==null||o.IsDeleted)return false; var old=o.Attributes; o.Attributes=newAttributes.Duplicate(); doc.Changed(()=>o.Attributes=old); return true; }
  }
  public sealed class LayerTable : IEnumerable<Layer> {
    readonly List<Layer> layers=new List<Layer>();
    public Layer this[int index] { get { return layers[index]; } } public int Count { get { return layers.Count; } } public int CurrentLayerIndex { get; set; }
    /// <summary>
    /// Any name is added here, duplicates included, whereas Rhino's LayerTable.Add returns -1 for a
    /// layer name already in use.
    /// </summary>
    public int Add(Layer layer){ layer.Index=layers.Count; layers.Add(layer); return layer.Index; }
    public IEnumerator<Layer> GetEnumerator(){ return layers.GetEnumerator(); } IEnumerator IEnumerable.GetEnumerator(){ return GetEnumerator(); }
  }
  /// <summary>
  /// Redraw does nothing here.
  /// </summary>
  public sealed class ViewTable { readonly RhinoView view=new RhinoView(); public RhinoView ActiveView { get { return view; } } public void Redraw(){} }
}
namespace Rhino.Display {
  public sealed class RhinoView { readonly RhinoViewport viewport=new RhinoViewport(); public RhinoViewport ActiveViewport { get { return viewport; } } public Bitmap CaptureToBitmap(Size size){ return new Bitmap(size.Width,size.Height); } }
  public sealed class RhinoViewport {
    /// <summary>
    /// The one view is always this Perspective viewport with a fixed camera and a 1600 by 900 size,
    /// whatever the model holds; Rhino reports its real view.
    /// </summary>
    public RhinoViewport(){ Name="Perspective"; CameraLocation=new Point3d(100,-100,100); CameraUp=new Vector3d(-1,1,2)/Math.Sqrt(6); Size=new Size(1600,900); }
    public string Name { get; set; } public Point3d CameraLocation { get; set; } public Point3d CameraTarget { get; set; } public Vector3d CameraUp { get; set; } public bool IsParallelProjection { get; set; } public Size Size { get; set; }
  }
}
namespace Rhino.PlugIns {
  public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }
  public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }
  public abstract class PlugIn {
    public virtual PlugInLoadTime LoadTime { get { return PlugInLoadTime.WhenNeeded; } }
    protected virtual LoadReturnCode OnLoad(ref string errorMessage){ return LoadReturnCode.Success; } protected virtual void OnShutdown(){}
    public LoadReturnCode Load(ref string errorMessage){ return OnLoad(ref errorMessage); } public void Shutdown(){ OnShutdown(); } // host side
  }
}
namespace Rhino.Commands {
  public enum Result { Success, Cancel, Nothing, Failure }
  public enum RunMode { Interactive, Scripted }
  public abstract class Command {
    static int running;
    public abstract string EnglishName { get; } protected abstract Result RunCommand(RhinoDoc doc,RunMode mode);
    public static bool InCommand(){ return running>0; }
    public Result Run(RhinoDoc doc){ running++; try{ return RunCommand(doc,RunMode.Interactive); }finally{ running--; } } // host side
  }
}
namespace Rhino.Input {
  public enum GetResult { NoResult, Cancel, Nothing, Option }
}
namespace Rhino.Input.Custom {
  public sealed class GetOption : IDisposable {
    readonly List<string> options=new List<string>(); string prompt=""; bool acceptNothing; int index;
    public void SetCommandPrompt(string prompt){ this.prompt=prompt; }
    public int AddOption(string englishOption){ options.Add(englishOption); return options.Count; }
    public void AcceptNothing(bool enable){ acceptNothing=enable; }
    public GetResult Get(){
      Console.WriteLine(prompt+" ( "+string.Join(" ",options)+" ):"); var line=Console.ReadLine(); if(line==null)return GetResult.Cancel; line=line.Trim();
      if(line.Length==0)return acceptNothing?GetResult.Nothing:GetResult.Cancel;
      index=options.FindIndex(o=>o.Equals(line,StringComparison.OrdinalIgnoreCase))+1; return index>0?GetResult.Option:GetResult.Cancel;
    }
    public int OptionIndex(){ return index; }
    public void Dispose(){}
  }
}
