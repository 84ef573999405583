/*
 * Animates a commander's repair drones on the client. Each frame, Step fills Welds from the newest
 * beam block, or from a dev-seeded set. It then sizes each visible commander's flight to its
 * lathe's drone count and has Fly ease every drone toward a dock anchor, an orbit ring or a
 * wandering point over its weld site. Welds must be filled before Fly runs, because Fly pairs
 * drones with welds by unit id and drone index. Flights not touched this frame are dropped and
 * their dock pads set back to true. Draw batches every placed, undocked drone tinted with its
 * owner's colour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Perimeter.Client.Packed;
using Perimeter.Sim;
namespace Perimeter.Client.Units{public static class RepairDrones{
  public const string ModelKey="RepairDrone";
  /// <summary>
  /// Caps the drone count at eight, the number of entries in DockAnchors and DockKeys.
  /// </summary>
  private const int MaxDronesPerHero=8;
  private const float OrbitRadius=.95f,OrbitRate=.55f,HoverAboveHull=.4f;
  private const float WeldStandoff=1.1f,WeldHover=.85f,WeldHeightFraction=.6f,WeldHeightMin=.55f,WanderSpread=.25f,EasePerS=2.4f;
  private const float BobAmplitude=.055f,BobRate=2.1f;
  /// <summary>
  /// DockedSq is a squared distance, 0.05 squared. Degenerate is the squared-length floor below
  /// which a direction or beam is skipped.
  /// </summary>
  private const float BellyDrop=.18f,DockedSq=.0025f/*5cm*/,Degenerate=1e-4f;
  private static readonly float[]WanderRates={1.7f,2.3f,1.1f};
  /// <summary>
  /// Keyed by commander unit id.
  /// </summary>
  static readonly Dictionary<int,Flight>Flights=new Dictionary<int,Flight>();
  /// One entry per drone ACTUALLY BUILDING this frame.
  static readonly List<Weld>Welds=new List<Weld>(32);
  /// <summary>
  /// Scratch list so Flights is not modified while it is being enumerated.
  /// </summary>
  static readonly List<int>Gone=new List<int>();
  static readonly string[]DockAnchors={"repair.dock.0","repair.dock.1","repair.dock.2","repair.dock.3","repair.dock.4","repair.dock.5","repair.dock.6","repair.dock.7"};
  static readonly string[]DockKeys={"dock.0","dock.1","dock.2","dock.3","dock.4","dock.5","dock.6","dock.7"};
  private sealed class Drone{public Vector3 At;public float Phase;public bool Placed;public bool HasWeld;public Weld Weld;public bool Docked;public float Yaw;}
  private sealed class Flight{public float Spin;public int SeenFrame;public int OwnerSlot;public readonly List<Drone>Drones=new List<Drone>(4);}
  private struct Weld{public int Unit,Drone;public float Tx,Tz;public int W,H;public float Height,Rate;}
  static ModelEntry model;static bool modelTried;
  public static int FlightCount=>Flights.Count;
  static bool devRead;
  static string devContents;
  /// The `-devCommanderContents` command-line value, or null; read once.
  public static string DevContents{get{
    if(devRead)return devContents;
    devRead=true;
    string[]a=System.Environment.GetCommandLineArgs();
    int i=Array.IndexOf(a,"-devCommanderContents");
    // A trailing flag with no value after it yields null.
    devContents=i>=0&&i+1<a.Length?a[i+1]:null;
    return devContents;}}
  /// Invented welds on the first structure of that type in play: two drones per flight.
  private static void DevWelds(){
    Welds.Clear();
    int c=-1;
    var ents=World.Entities;
    // Stops at the first HQ structure found, so c holds its index or stays -1.
    for(int i=0;i<ents.Count&&c<0;i++)if(ents[i].Kind==EntityKind.Structure&&ents[i].Type==(int)StructureType.HQ)c=i;
    if(c<0)return;
    var r=ents[c];
    int rot=TypeTables.FootprintRotOf(r.Type,r.Rot,r.BaseRot);
    TypeTables.FootprintCenterCell(r.Type,(int)r.X,(int)r.Y,rot,out float tx,out float tz);
    TypeTables.StructureFootprint(r.Type,rot,out int w,out int h);
    var ti=Catalog.Loaded?Catalog.Get(r.Type):null;
    // Every flight gets drones 0 and 1 welding the same site. Here a non-null catalog height is
    // used even when it is zero.
    foreach(var u in Flights.Keys)
      for(int d=0;d<2;d++)Welds.Add(new Weld{Unit=u,Drone=d,Tx=tx+.5f,Tz=tz+.5f,W=w,H=h,Height=ti?.height??1,Rate=1});
  }
  /// <summary>
  /// Resetting modelTried makes Draw look the model up again.
  /// </summary>
  public static void Clear(){Flights.Clear();Welds.Clear();model=null;modelTried=false;}
  /// A fresh latest-wins block overwrites in place, so stale pairs never pile up.
  private static void TakeWelds(){
    var q=GameEvents.RepairLatheBeams;
    if(q.Count==0)return;
    // Only the newest block in the queue is read; earlier blocks this frame are ignored.
    ref NumberFeed f=ref q[q.Count-1];
    Welds.Clear();
    int last=-1,drone=0;
    // Values come in triples of unit id, target entity id and rate; a trailing partial triple is
    // ignored.
    for(int o=0;o+2<f.Count;o+=3){
      int unit=(int)f.Values[o];
      // Drone index counts consecutive triples of one unit, so units 5,5,7,5 give drones 0,1,0,0.
      // The count advances even when the target lookup below fails, leaving that drone index
      // without a weld.
      drone=unit==last?drone+1:0;last=unit;
      if(!Record((int)f.Values[o+1],out var rec))continue;
      int rot=TypeTables.FootprintRotOf(rec.Type,rec.Rot,rec.BaseRot);
      TypeTables.FootprintCenterCell(rec.Type,(int)rec.X,(int)rec.Y,rot,out float tx,out float tz);
      TypeTables.StructureFootprint(rec.Type,rot,out int w,out int h);
      var ti=Catalog.Loaded?Catalog.Get(rec.Type):null;
      Welds.Add(new Weld{Unit=unit,Drone=drone,Tx=tx+.5f,Tz=tz+.5f,W=w,H=h,Height=ti!=null&&ti.height>0?ti.height:1,Rate=(float)f.Values[o+2]});
    }
  }
  static bool Record(int id,out EntityRecord rec){
    if(World.Entities.TryGetIndex(id,out int i)){rec=World.Entities[i];return true;}
    rec=default;return false;
  }
  /// Resolved through the atlas on a rigged builder -- the record's array is the cut-down one
  /// there (`UnitRigModel.PartCount`), the same reason `UnitEmitters.At` does this.
  static Matrix4x4 PartWorld(UnitState u,int slot){
    var p=UnitJobs.Units;
    if(u.Slot<0||p==null)return u.Parts[slot];
    // Pooled units own Stride consecutive matrices in the atlas, starting at slot times Stride.
    int i=u.Slot*UnitPool.Stride+slot;
    return p.Parts[i].ToMatrix();
  }
  /// Where dock <paramref name="index"/> sits now, mirrored into the game's own web space so the
  /// drone lands in the same place the hull draws it.
  static bool DockAt(UnitState u,int index,out Vector3 web){
    web=default;
    var anchors=u.Model?.Spec?.anchors;
    if(anchors==null||index>=DockAnchors.Length)return false;
    var want=DockAnchors[index];
    for(int i=0;i<anchors.Length;i++){
      var a=anchors[i];
      if(a.name!=want||a.part<0)continue;
      // Slot 0 is the unit root, so anchor part p reads matrix 1+p. Anchors with a negative part
      // are skipped.
      int part=1+a.part;
      // An out-of-range part ends the search with false rather than trying later anchors.
      if(u.Slot>=0?part>=UnitPool.Stride:u.Parts==null||part>=u.Parts.Length)return false;
      var p=a.position;
      // X is negated going into part space and again coming out, so the result stays in web space.
      var v=PartWorld(u,part).MultiplyPoint3x4(new Vector3(-p.x,p.y,p.z));
      web=new Vector3(-v.x,v.y,v.z);
      return true;
    }
    return false;
  }
  public static void Step(int frame,float dt){
    if(DevContents!=null)DevWelds();else TakeWelds();
    RepairLathe lathe=default;
    foreach(var kv in UnitsState.Units){
      var u=kv.Value;
      // Only built, visible commanders seen this frame get a flight, so any other commander's
      // flight is culled below.
      if(u.Type!=UnitTypes.Commander||u.Hidden||u.Unbuilt||u.SeenFrame!=frame)continue;
      if(!Record(u.Id,out var rec))continue;
      var contents=DevContents??rec.Raw?.contents;
      if(!CommanderContents.TryGetRepairLathe(contents,out lathe))continue;
      // A fractional count is floored, then clamped, so 3.7 gives 3 drones.
      int count=Mathf.Clamp(Mathf.FloorToInt((float)lathe.Drones),0,MaxDronesPerHero);
      if(!Flights.TryGetValue(u.Id,out var flight)){flight=new Flight();Flights[u.Id]=flight;}
      flight.SeenFrame=frame;
      flight.OwnerSlot=u.OwnerSlot;
      while(flight.Drones.Count>count)flight.Drones.RemoveAt(flight.Drones.Count-1);
      while(flight.Drones.Count<count)
        flight.Drones.Add(new Drone{Phase=(flight.Drones.Count*0.618034f%1f)*Mathf.PI*2f});
      Fly(u,flight,dt);
    }
    Gone.Clear();
    foreach(var kv in Flights)if(kv.Value.SeenFrame!=frame)Gone.Add(kv.Key);
    foreach(var id in Gone){
      Flights.Remove(id);
      if(UnitsState.Units.TryGetValue(id,out var u))
        for(int d=0;d<DockKeys.Length;d++)UnitRig.SetPartState(u,DockKeys[d],true);
    }
  }
  /// Orbit, dock and weld hover, run per frame with time-based smoothing.
  private static void Fly(UnitState u,Flight flight,float dt){
    // Cleared each frame so a drone whose weld vanished returns to its dock or orbit.
    for(int d=0;d<flight.Drones.Count;d++)flight.Drones[d].HasWeld=false;
    for(int w=0;w<Welds.Count;w++){
      var wd=Welds[w];
      // Welds for other units, or for drone indices past the count, are ignored. When two welds
      // name the same drone, the later one wins.
      if(wd.Unit!=u.Id||wd.Drone>=flight.Drones.Count)continue;
      flight.Drones[wd.Drone].HasWeld=true;
      flight.Drones[wd.Drone].Weld=wd;
    }
    float baseY=Ground.Cell(u.X,u.Z)+(u.Model?.Spec!=null?u.Model.Spec.height:1)+HoverAboveHull;
    flight.Spin+=dt*OrbitRate;
    // Frame-rate-independent ease: at dt=1/60 each frame covers about 3.9% of the remaining gap.
    float blend=1f-Mathf.Exp(-EasePerS*dt);
    // With 4 drones the slots sit a quarter turn apart; Max avoids dividing by zero with none.
    float step=2f*Mathf.PI/Mathf.Max(1,flight.Drones.Count);
    for(int i=0;i<flight.Drones.Count;i++){
      var d=flight.Drones[i];
      d.Phase+=dt;
      float a=flight.Spin+i*step;
      // A weld beats a dock: a fresh target must not spring a docked drone back out of its frame.
      bool dockOk=DockAt(u,i,out var dockWeb);
      Vector3 dock=dockWeb,target=dock,anchor=default;
      if(!d.HasWeld){
        // The orbit ring is used only when the dock anchor can't be resolved; otherwise target
        // stays at the dock.
        if(!dockOk)target=new Vector3(u.X+Mathf.Cos(a)*OrbitRadius,baseY,u.Z+Mathf.Sin(a)*OrbitRadius);
      }else{
        anchor=WeldPoint(d.Weld,d.Phase);
        target=new Vector3(d.Weld.Tx+Mathf.Cos(a)*WeldStandoff,
          anchor.y+WeldHover+BobAmplitude*Mathf.Sin(d.Phase*BobRate),
          d.Weld.Tz+Mathf.Sin(a)*WeldStandoff);
      }
      // The first placement snaps to the dock when one exists, so new drones appear docked instead
      // of flying in.
      if(!d.Placed){d.At=dockOk?dock:target;d.Placed=true;}
      else d.At=Vector3.Lerp(d.At,target,blend);
      // A drone counts as docked only within 5 cm of its dock target and with no weld.
      d.Docked=dockOk&&!d.HasWeld&&(d.At-target).sqrMagnitude<DockedSq;
      // Held still once home: the ease asymptotes, and without this the pads would jitter forever.
      if(i<DockKeys.Length)UnitRig.SetPartState(u,DockKeys[i],d.Docked);
      // Welding drones face their weld point; others face along the orbit tangent, (-sin a, cos
      // a).
      float ux=d.HasWeld?anchor.x-d.At.x:-Mathf.Sin(a),uz=d.HasWeld?anchor.z-d.At.z:Mathf.Cos(a);
      // A near-zero heading keeps the previous yaw instead of snapping to an arbitrary angle.
      if(ux*ux+uz*uz>Degenerate)d.Yaw=Mathf.Atan2(ux,uz);
      if(!d.Docked&&d.HasWeld){
        // The beam starts BellyDrop below the drone's centre.
        float bx=d.At.x,by=d.At.y-BellyDrop,bz=d.At.z;
        var v=new Vector3(bx,by,bz);
        if(!((v-anchor).sqrMagnitude<Degenerate)){
          // Beam endpoints are pushed with x negated, in Unity space.
          var beam=new RepairWeldBeam{From=new Vector3(-bx,by,bz),To=new Vector3(-anchor.x,anchor.y,anchor.z),Rate=d.Weld.Rate};
          GameEvents.RepairWelds.Push(ref beam);
        }
      }
    }
  }
  /// A point somewhere on the site each pass, not a hover over one cell.
  private static Vector3 WeldPoint(in Weld w,float phase){
    float ground=Ground.Cell(w.Tx,w.Tz);
    // Height 2 gives 1.2 above ground; height 0.5 gives 0.3, raised to the 0.55 floor.
    float h=Mathf.Max(WeldHeightMin,w.Height*WeldHeightFraction);
    // Wander scales with the footprint, so W=4 sweeps x by up to ±1 around the centre.
    return new Vector3(
      w.Tx+w.W*WanderSpread*Mathf.Sin(phase*WanderRates[0]),
      ground+h+.1f*Mathf.Sin(phase*WanderRates[1]),
      w.Tz+w.H*WanderSpread*Mathf.Cos(phase*WanderRates[2]));
  }
  /// Pooled through the same instance path as structure attachments, in the caller's state bank.
  public static void Draw(InstanceBatcher batcher,in Vector4 state){
    if(Flights.Count==0)return;
    // The model lookup runs once until Clear resets modelTried; a failed lookup leaves drones
    // undrawn.
    if(!modelTried){modelTried=true;if(!ModelLibrary.TryGet(ModelKey,out model))model=null;}
    if(model==null)return;
    foreach(var kv in Flights){
      var c=World.OwnerColor(kv.Value.OwnerSlot).linear;
      var tint=new Vector4(c.r,c.g,c.b,1);
      foreach(var d in kv.Value.Drones){
        // Docked drones are not drawn, and neither are drones not yet placed.
        if(d.Docked||!d.Placed)continue;
        // Position x and yaw are both negated to carry web space into Unity space.
        var m=Matrix4x4.TRS(new Vector3(-d.At.x,d.At.y,d.At.z),Quaternion.AngleAxis(-d.Yaw*Mathf.Rad2Deg,Vector3.up),Vector3.one);
        batcher.AddModel(model,in m,in tint,in state);
      }
    }
  }
}}
