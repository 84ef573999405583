using System;
using System.Collections.Generic;
using UnityEngine;
namespace Perimeter.Client.Units{
  /// Wires a rigged unit's engine beam tips and build-aim frame into the building-emitter and
  /// build-draw systems, both of which are mesh-only otherwise: every `CraneEmitters` caller
  /// keys a live `StructureState`, and `BuildDraw` only matches a builder to a record's
  /// `BuilderId`. RigPoses asks these delegates instead, so both systems stay mesh-free.
  public static class UnitEmitters{
    const string BeamTip="beam.tip";
    /// An emitter's `part` is an index into the cut-down bind set when `skinBindWeights` is
    /// on, which this rig's (legs-out) set is, and -1 means scene root rather than null.
    public static void Register(){
      // Register overwrites whatever delegates RigPoses held; Unregister nulls them all.
      RigPoses.UnitMeshes=UnitsDraw.CollectPosed;
      RigPoses.EmitterCount=Count;RigPoses.Emitter=At;
      RigPoses.AimBuilder=AimBuilder;RigPoses.ClearBuilder=ClearBuilder;
    }
    public static void Unregister(){
      RigPoses.UnitMeshes=null;RigPoses.EmitterCount=null;RigPoses.Emitter=null;
      RigPoses.AimBuilder=null;RigPoses.ClearBuilder=null;
      // The tip cache is keyed by model reference, so it is emptied along with the hooks.
      Tips.Clear();
    }
    /// The emitters sit in the spec's own order, so the count and the frame's slice agree.
    static readonly Dictionary<UnitRigModel,int[]>Tips=new Dictionary<UnitRigModel,int[]>();
    static int[]TipsOf(UnitRigModel model){
      if(Tips.TryGetValue(model,out var idx))return idx;
      var list=new List<int>();
      var anchors=model.Spec.anchors;
      for(int i=0;i<anchors.Length;i++){
        var a=anchors[i];
        // `part<PartCount`: a tip can only sit on a part the model was cut to.
        if(a.name!=null&&a.name.StartsWith(BeamTip,StringComparison.Ordinal)&&a.part<model.PartCount)list.Add(i);
      }
      // Cached on first use; later edits to the spec's anchors are not picked up.
      idx=list.ToArray();Tips[model]=idx;
      return idx;
    }
    static bool Drawn(int id,out UnitState u)
      =>UnitsState.Units.TryGetValue(id,out u)&&!u.Hidden&&!u.Unbuilt&&u.Model!=null;
    public static int Count(int id)
      =>Drawn(id,out var u)?TipsOf(u.Model).Length:0;
    /// Web (+x-forward) space like everything else; the mirror happens once in RigPoses.
    /// POOLED state holds a SLOT into the atlas (`UnitJobs.Units`), so the world matrix is
    /// read from THERE -- exactly what the hull itself draws.
    public static bool At(int id,int index,out Vector3 unity){
      unity=default;
      if(!Drawn(id,out var u))return false;
      var idx=TipsOf(u.Model);
      if(index<0||index>=idx.Length)return false;
      var a=u.Model.Spec.anchors[idx[index]];
      // Part −1 maps to the root entry 0; any other part shifts by one, so part 3 reads entry 4.
      int part=a.part<0?0:1+a.part;
      Matrix4x4 m;
      // The pooled read needs both a slot and a live atlas; otherwise the unit's own array is
      // used.
      if(u.Slot>=0&&UnitJobs.Units!=null){
        // A tip past the pooled stride has no matrix there -- decline rather than read the next
        // hull's parts.
        if(part>=UnitPool.Stride)return false;
        m=UnitJobs.Units.Parts[u.Slot*UnitPool.Stride+part].ToMatrix();
      }else{
        if(u.Parts==null||part>=u.Parts.Length)return false;
        m=u.Parts[part];
      }
      var p=a.position;
      unity=m.MultiplyPoint3x4(new Vector3(-p.x,p.y,p.z));
      return true;
    }
    public static void AimBuilder(int id,Vector3 web){
      // An unknown id is a no-op for both aim and clear.
      if(UnitsState.Units.TryGetValue(id,out var u)){u.HasBuildTarget=true;u.BuildTarget=web;}
    }
    public static void ClearBuilder(int id){
      if(UnitsState.Units.TryGetValue(id,out var u))u.HasBuildTarget=false;
    }
  }
}
