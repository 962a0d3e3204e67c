/*
 * Calls ToolExecutor.Execute directly, without the pipe, on a headless document built for each
 * test. The document has a Default layer, a locked layer at index 1 and four objects in this
 * order: the Marker point at (5,5,5), the 2 by 3 by 4 box Box A from the origin, the unit circle
 * Ring and the unit line Edge. Results are read as JSON, and refused calls surface as thrown
 * ArgumentException or InvalidOperationException. Run passes allowEdits true unless told
 * otherwise, and Apply turns dryRun off and asserts success.
 */
using System; using System.Drawing; using System.IO; using System.Linq; using CodexRelayRhino; using Newtonsoft.Json.Linq; using Rhino; using Rhino.DocObjects; using Rhino.FileIO; using Rhino.Geometry; using Xunit;
namespace CodexRelayRhino.Tests {
  public class ToolTests {
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so these fields are fresh every time
    /// and edits never leak between tests.
    /// </summary>
    readonly RhinoDoc doc=RhinoDoc.CreateHeadless(null); readonly Guid point,box,ring,edge; readonly int lockedLayer;
    public ToolTests(){
      // Index 1, because CreateHeadless already added Default at index 0.
      lockedLayer=doc.Layers.Add(new Layer{Name="Locked",IsLocked=true});
      point=doc.Objects.Add(new Rhino.Geometry.Point(new Point3d(5,5,5)),new ObjectAttributes{Name="Marker"});
      box=doc.Objects.Add(new Box(Plane.WorldXY,new Interval(0,2),new Interval(0,3),new Interval(0,4)).ToBrep(),new ObjectAttributes{Name="Box A"});
      ring=doc.Objects.Add(new Circle(Plane.WorldXY,1).ToNurbsCurve(),new ObjectAttributes{Name="Ring"});
      // Every Add marks the document modified, so the flag is cleared here. Applied edits then set
      // it again, while previews leave it false.
      edge=doc.Objects.Add(new LineCurve(Point3d.Origin,new Point3d(1,0,0)),new ObjectAttributes{Name="Edge"}); doc.Modified=false;
    }
    JObject Run(string tool,string arguments,bool allowEdits=true){ return ToolExecutor.Execute(doc,tool,JObject.Parse(arguments),allowEdits,"tests"); }
    /// <summary>
    /// dryRun is forced to false because, as EditsArePreviewsUnlessDryRunIsFalse shows, an edit
    /// otherwise only previews.
    /// </summary>
    JObject Apply(string tool,string arguments){ var a=JObject.Parse(arguments); a["dryRun"]=false; var r=Run(tool,a.ToString()); Assert.Equal("succeeded",(string)r["status"]); return (JObject)r["data"]; }
    /// <summary>
    /// Builds a JSON member rather than an object, for example "objectIds":["a","b"]; callers add
    /// the braces and any other members.
    /// </summary>
    static string Ids(params Guid[] ids){ return "\"objectIds\":[\""+string.Join("\",\"",ids)+"\"]"; }

    /// <summary>
    /// Untitled.3dm comes from the tool, since a headless document's Name is never set. Layer 1 is
    /// the Locked layer added in the constructor.
    /// </summary>
    [Fact] public void GetDocument(){ var d=Run("rhino_get_document","{}")["data"]; Assert.Equal("Untitled.3dm",(string)d["name"]); Assert.Equal(4,(int)d["objectCount"]); Assert.Equal(new[]{"Default","Locked"},d["layers"].Select(l=>(string)l["path"])); Assert.True((bool)d["layers"][1]["locked"]); }
    [Fact] public void GetSelection(){ doc.Objects.FindId(ring).Select(true); var o=Run("rhino_get_selection","{}")["data"]["objects"]; Assert.Equal(ring.ToString(),(string)o.Single()["id"]); }
    [Fact] public void ListObjectsFiltersAndPages(){
      // The curve filter keeps Ring and Edge in insertion order, and the name filter BOX still
      // finds Box A, so name matching ignores case.
      Assert.Equal(new[]{"Ring","Edge"},Run("rhino_list_objects","{\"objectType\":\"curve\"}")["data"]["objects"].Select(o=>(string)o["name"]));
      Assert.Equal(box.ToString(),(string)Run("rhino_list_objects","{\"name\":\"BOX\"}")["data"]["objects"].Single()["id"]);
      // Offset 1 with limit 2 over the four objects returns positions 1 and 2, and nextOffset is
      // 3, that is 1 plus 2. From offset 2 with the default limit the rest fits, so nextOffset is
      // null.
      var page=Run("rhino_list_objects","{\"offset\":1,\"limit\":2}")["data"]; Assert.Equal(new[]{"Box A","Ring"},page["objects"].Select(o=>(string)o["name"])); Assert.Equal(3,(int)page["nextOffset"]);
      Assert.Equal(JTokenType.Null,Run("rhino_list_objects","{\"offset\":2}")["data"]["nextOffset"].Type);
    }
    /// <summary>
    /// The max corner 2, 3, 4 is the upper end of each box interval, and the layer is Default
    /// because the attributes keep layer index 0.
    /// </summary>
    [Fact] public void InspectObject(){ var s=Run("rhino_inspect_object","{\"objectId\":\""+box+"\"}")["data"]["summary"]; Assert.Equal("Brep",(string)s["type"]); Assert.Equal("Default",(string)s["layerPath"]); Assert.Equal(new[]{2.0,3,4},s["bounds"]["max"].Select(v=>(double)v)); }
    /// <summary>
    /// 1600 is RhinoViewport's fixed width.
    /// </summary>
    [Fact] public void GetViewportPose(){ var d=Run("rhino_get_viewport_pose","{}")["data"]; Assert.Equal("Perspective",(string)d["name"]); Assert.Equal(3,d["cameraUp"].Count()); Assert.Equal(1600,(int)d["width"]); }
    [Fact] public void CaptureViewportWritesScaledPng(){
      var a=Run("rhino_capture_viewport","{}")["artifacts"].Single(); Assert.Equal("image/png",(string)a["mimeType"]);
      // With no arguments the PNG is 1280 by 720, the 1600 by 900 viewport scaled by 0.8.
      // CaptureToBitmap returns whatever size it is asked for, so the tool chooses this size.
      using(var image=Image.FromFile((string)a["localPath"])){ Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid,image.RawFormat.Guid); Assert.Equal(new Size(1280,720),image.Size); }
    }
    /// <summary>
    /// The count goes from 4 to 5, and Modified turns true because dryRun is off.
    /// </summary>
    [Fact] public void CreateGeometry(){ var id=Guid.Parse((string)Apply("rhino_create_geometry","{\"kind\":\"sphere\",\"radius\":2,\"origin\":[1,1,1],\"name\":\"Ball\"}")["changedObjectIds"][0]); var o=doc.Objects.FindId(id); Assert.Equal("Ball",o.Name); Assert.Equal(ObjectType.Brep,o.ObjectType); Assert.Equal(5,doc.Objects.Count); Assert.True(doc.Modified); }
    /// <summary>
    /// Ring lies at z 0, so a height of 5 puts the top at 5 within six decimals. Edge, an open
    /// line, is refused with ArgumentException.
    /// </summary>
    [Fact] public void ExtrudeCurve(){ var id=Guid.Parse((string)Apply("rhino_extrude_curve","{\"objectId\":\""+ring+"\",\"height\":5}")["changedObjectIds"][0]); var b=doc.Objects.FindId(id).Geometry.GetBoundingBox(true); Assert.Equal(5,b.Max.Z,6); Assert.Throws<ArgumentException>(()=>Run("rhino_extrude_curve","{\"objectId\":\""+edge+"\",\"height\":5}")); }
    [Fact] public void TransformObjectsMovesOrCopies(){
      // The box max (2,3,4) under a scale of 2 that keeps the origin fixed becomes (4,6,8), and
      // the translation then moves it to (14,6,8). Translating first would give (24,6,8), so the
      // scale comes before the move.
      Apply("rhino_transform_objects","{"+Ids(box)+",\"translation\":[10,0,0],\"scale\":2}"); Assert.Equal(new Point3d(14,6,8),doc.Objects.FindId(box).Geometry.GetBoundingBox(true).Max);
      var copy=Guid.Parse((string)Apply("rhino_transform_objects","{"+Ids(point)+",\"rotationDegrees\":90,\"copy\":true}")["changedObjectIds"][0]);
      // A 90 degree rotation takes the point at (5,5,5) to x -5, as a quarter turn about the world
      // Z axis would. With copy the original stays, so the count is 5.
      Assert.NotEqual(point,copy); Assert.Equal(-5,((Rhino.Geometry.Point)doc.Objects.FindId(copy).Geometry).Location.X,6); Assert.Equal(5,doc.Objects.Count);
    }
    /// <summary>
    /// Deleted objects stay findable with IsDeleted set, so the count drops from 4 to 2 while
    /// FindId still returns Edge.
    /// </summary>
    [Fact] public void DeleteObjects(){ Assert.Equal(2,(int)Apply("rhino_delete_objects","{"+Ids(point,edge)+"}")["objectsChanged"]); Assert.True(doc.Objects.FindId(edge).IsDeleted); Assert.Equal(2,doc.Objects.Count); }
    [Fact] public void SetAttributes(){
      // Walls becomes layer 2, after Default and Locked.
      var layer=doc.Layers.Add(new Layer{Name="Walls"}); Apply("rhino_set_attributes","{"+Ids(box)+",\"name\":\"Wall\",\"layerIndex\":"+layer+"}"); var o=doc.Objects.FindId(box); Assert.Equal("Wall",o.Name); Assert.Equal(layer,o.Attributes.LayerIndex);
      // A move to the locked layer is refused, and so is a call that changes no attribute at all.
      Assert.Throws<ArgumentException>(()=>Run("rhino_set_attributes","{"+Ids(box)+",\"layerIndex\":"+lockedLayer+"}")); Assert.Throws<ArgumentException>(()=>Run("rhino_set_attributes","{"+Ids(box)+"}"));
    }
    [Fact] public void UndoRevertsTheLastEdit(){
      // Both deletions share one undo record, so a single undo brings the count back to 4. The
      // second undo finds nothing to undo and reports false.
      Apply("rhino_delete_objects","{"+Ids(point,box)+"}"); Assert.True((bool)Apply("rhino_undo","{}")["undone"]); Assert.Equal(4,doc.Objects.Count); Assert.False(doc.Objects.FindId(box).IsDeleted);
      Assert.False((bool)Apply("rhino_undo","{}")["undone"]);
    }
    [Fact] public void Export3dmWritesSelectedObjects(){
      // Edge is moved onto the locked layer directly through the table rather than through a tool,
      // so the export below covers an object on a locked layer.
      doc.Objects.ModifyAttributes(edge,new ObjectAttributes{Name="Edge",LayerIndex=lockedLayer},true);
      // The tool gives the written file a prefix ahead of -part.3dm.
      var a=Run("rhino_export_3dm","{"+Ids(box,edge)+",\"filename\":\"part.3dm\",\"dryRun\":false}")["artifacts"].Single(); Assert.EndsWith("-part.3dm",(string)a["localPath"]);
      // The file keeps both layers, each object's layer index (0 for Box A, 1 for Edge) and the
      // document's millimetre units.
      using(var f=File3dm.Read((string)a["localPath"])){ Assert.Equal(new[]{"Box A","Edge"},f.Objects.Select(o=>o.Attributes.Name)); Assert.Equal(new[]{"Default","Locked"},f.AllLayers.Select(l=>l.Name)); Assert.Equal(new[]{0,1},f.Objects.Select(o=>o.Attributes.LayerIndex)); Assert.Equal(UnitSystem.Millimeters,f.Settings.ModelUnitSystem); }
    }

    [Fact] public void EditsArePreviewsUnlessDryRunIsFalse(){
      // Each entry holds a tool name and its JSON arguments, separated by a tab, and none of them
      // sets dryRun.
      foreach(var edit in new[]{"rhino_create_geometry\t{\"kind\":\"point\"}","rhino_transform_objects\t{"+Ids(box)+",\"translation\":[1,0,0]}","rhino_delete_objects\t{"+Ids(box)+"}","rhino_set_attributes\t{"+Ids(box)+",\"name\":\"X\"}","rhino_export_3dm\t{"+Ids(box)+"}"}){
        var parts=edit.Split('\t'); var r=Run(parts[0],parts[1]); Assert.Equal("succeeded",(string)r["status"]); Assert.False((bool)r["undoAvailable"]); Assert.Empty(r["artifacts"]); }
      // After the previews the document is as built: unmodified, four objects, the old name, and
      // the box still starting at x 0.
      Assert.False(doc.Modified); Assert.Equal(4,doc.Objects.Count); Assert.Equal("Box A",doc.Objects.FindId(box).Name); Assert.Equal(0,doc.Objects.FindId(box).Geometry.GetBoundingBox(true).Min.X);
    }
    [Fact] public void ApplyingIsRefusedWhileModelingIsDisabled(){
      // With modeling off, an applied edit throws and the message names the CodexRelayAllowEdits
      // command. The preview at the end still succeeds.
      var error=Assert.Throws<InvalidOperationException>(()=>Run("rhino_delete_objects","{"+Ids(box)+",\"dryRun\":false}",false)); Assert.Contains("CodexRelayAllowEdits",error.Message);
      Assert.Throws<InvalidOperationException>(()=>Run("rhino_undo","{\"dryRun\":false}",false)); Assert.Equal(4,doc.Objects.Count); Assert.Equal("succeeded",(string)Run("rhino_delete_objects","{"+Ids(box)+"}",false)["status"]);
    }
    [Fact] public void LockedHiddenAndLockedLayerObjectsAreRefused(){
      var hidden=doc.Objects.Add(new Rhino.Geometry.Point(Point3d.Origin),new ObjectAttributes{Mode=ObjectMode.Hidden}); var locked=doc.Objects.Add(new Rhino.Geometry.Point(Point3d.Origin),new ObjectAttributes{Mode=ObjectMode.Locked}); var onLockedLayer=doc.Objects.Add(new Rhino.Geometry.Point(Point3d.Origin),new ObjectAttributes{LayerIndex=lockedLayer});
      // Each call pairs the editable box with one refused object. The whole call throws, and the
      // box is not deleted either.
      foreach(var id in new[]{hidden,locked,onLockedLayer})Assert.Throws<InvalidOperationException>(()=>Run("rhino_delete_objects","{"+Ids(box,id)+",\"dryRun\":false}"));
      Assert.False(doc.Objects.FindId(box).IsDeleted);
    }
    [Fact] public void InvalidArgumentsAreRefused(){
      // Each entry breaks one rule: an id that is not a GUID, an id that matches no object, a
      // radius given as text, a zero box side, a two-number point, a cone with only a radius, a
      // fractional limit, a negative scale, a filename that leaves its folder, an empty id list,
      // dryRun given as text, and an unknown tool name, which here throws instead of being
      // rejected at acknowledgement.
      foreach(var bad in new[]{"rhino_inspect_object\t{\"objectId\":\"not-a-guid\"}","rhino_inspect_object\t{\"objectId\":\""+Guid.NewGuid()+"\"}","rhino_create_geometry\t{\"kind\":\"circle\",\"radius\":\"2\"}","rhino_create_geometry\t{\"kind\":\"box\",\"size\":[1,0,1]}",
        "rhino_create_geometry\t{\"kind\":\"line\",\"end\":[1,2]}","rhino_create_geometry\t{\"kind\":\"cone\",\"radius\":1}","rhino_list_objects\t{\"limit\":1.5}","rhino_transform_objects\t{"+Ids(box)+",\"scale\":-1}","rhino_export_3dm\t{"+Ids(box)+",\"filename\":\"../part.3dm\"}","rhino_delete_objects\t{\"objectIds\":[]}","rhino_delete_objects\t{"+Ids(box)+",\"dryRun\":\"false\"}","rhino_format_disk\t{}"}){
        var parts=bad.Split('\t'); Assert.Throws<ArgumentException>(()=>Run(parts[0],parts[1])); }
    }
  }
}
