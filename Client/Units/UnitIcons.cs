using UnityEngine;
namespace Perimeter.Client.Units{
  /// Unit identity icons, the overview radar dish in 3D:
  /// two shapes per side, circle=recon (Firestorm wedges), square=combat (LS rectangles).
  /// One quad per unit on the atlas, through a shared instancing-enabled material and one
  /// MaterialPropertyBlock, drawn in chunks of up to MaxPerCall.
  internal static class UnitIcons{
    /// Atlas px (48px cells) -> world at the mixed reference rig rule of 1.
    const float IconPx=18f;
    /// The two-line wedge is the small 20%-taller-than-wide graphic against LS's 1:1
    /// rectangle; 1.4 reads it at roughly the old footprint's area.
    const float BigScale=1.4f;
    /// Lifts a hull's icon clear of its lot.
    const float Lift=.3f;
    /// <summary>
    /// Matches Unity's cap of 1023 instances per instanced draw call; all per-instance arrays share
    /// this size.
    /// </summary>
    const int MaxPerCall=1023;
    static readonly Color Hostile=new Color32(0xD7,0x45,0x2F,0xFF);
    static readonly Color EnemyLine=new Color32(0x1A,0x0D,0x0B,0xFF);
    static readonly Color PlayerPlate=new Color32(0x0E,0x12,0x16,0xFF);
    const float PlayerPlateAlpha=.92f;
    static Mesh quad;
    static Material material;
    static MaterialPropertyBlock block;
    static readonly Matrix4x4[]Matrices=new Matrix4x4[MaxPerCall];
    static readonly Vector4[]Shape=new Vector4[MaxPerCall];
    static readonly Vector4[]Line=new Vector4[MaxPerCall];
    static readonly Vector4[]Plate=new Vector4[MaxPerCall];
    static readonly Vector4[]Dots=new Vector4[MaxPerCall];
    public static void Init(){
      var mat=Resources.Load<Material>("PerimeterUnits/UnitIcon");
      // On failure nothing is created, so material, block and quad stay unset.
      if(mat==null||!mat.shader.isSupported){Debug.LogError("[Units] UnitIcon material or shader missing");return;}
      // A copy, so enabling instancing leaves the shared asset untouched.
      material=new Material(mat){enableInstancing=true};
      block=new MaterialPropertyBlock();
      quad=new Mesh{name="UnitIconQuad"};
      quad.vertices=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(.5f,.5f,0),new Vector3(-.5f,.5f,0)};
      quad.uv=new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(1,1),new Vector2(0,1)};
      quad.triangles=new[]{0,2,1,0,3,2};
      // Bounds are 4 units wide, four times the quad's ±0.5 corners, which leaves a margin for
      // culling.
      quad.bounds=new Bounds(Vector3.zero,Vector3.one*4);
    }
    /// This frame's icons (UnitsState.Icons), camera-facing, sized in screen pixels: the frame
    /// picks the shape, enemies take the hostile fill and dark line, players their colour on a plate.
    public static void Draw(){
      var cam=World.Camera;
      if(material==null||cam==null||UnitsState.IconCount==0)return;
      // World units per screen pixel of the orthographic view.
      float px=2f*cam.orthographicSize/Mathf.Max(1,Screen.height);
      var face=cam.transform.rotation;
      int n=0;
      for(int i=0;i<UnitsState.IconCount;i++){
        var e=UnitsState.Icons[i];
        int frame=UnitTypes.IconFrame(e.Type);
        float size=IconPx*px*(frame>0?BigScale:1f);
        Matrices[n]=Matrix4x4.TRS(Coords.WorldToUnity(e.X,Ground.Cell(e.X,e.Y)+Lift,e.Y),face,new Vector3(size,size,1f));
        Color fill=e.Enemy?Hostile:World.OwnerColor(e.OwnerSlot);
        Color line=e.Enemy?EnemyLine:PlayerPlate;
        Shape[n]=new Vector4(fill.linear.r,fill.linear.g,fill.linear.b,e.Fade);
        Line[n]=new Vector4(line.linear.r,line.linear.g,line.linear.b,frame);
        Plate[n]=e.Enemy?Vector4.zero:new Vector4(PlayerPlate.linear.r,PlayerPlate.linear.g,PlayerPlate.linear.b,PlayerPlateAlpha*e.Fade);
        Dots[n]=new Vector4(UnitTypes.IconPips(e.Type),0f,0f,0f);
        if(++n==MaxPerCall){Flush(cam,n);n=0;}
      }
      if(n>0)Flush(cam,n);
    }
    static void Flush(Camera cam,int n){
      block.SetVectorArray("_Shape",Shape);block.SetVectorArray("_Line",Line);
      block.SetVectorArray("_Plate",Plate);block.SetVectorArray("_Dots",Dots);
      var rp=new RenderParams(material){camera=cam,matProps=block,worldBounds=new Bounds(Vector3.zero,Vector3.one*100000f),
        shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off,receiveShadows=false};
      Graphics.RenderMeshInstanced(in rp,quad,0,Matrices,n);
    }
    public static void Shutdown(){
      if(material!=null)Object.Destroy(material);
      if(quad!=null)Object.Destroy(quad);
      // Nulled so that Init can build them again after Shutdown.
      material=null;quad=null;
    }
  }
}
