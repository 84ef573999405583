using System;
using UnityEngine;
namespace Perimeter.Client.Units{
  /// Flat matrix math for the rig each frame. Every quat here is built from
  /// AxisX/AxisY/AxisZ(rad) off a per-unit accumulator — never clip rotations.
  public static class RigMath{
    /// Spec.compose: translate->quatToMatrix->scale, quaternion x,y,z,w.
    public static Matrix4x4 Compose(in Vector3 p,in Quaternion q,in Vector3 s){
      // Expects a unit quaternion. Each rotation column is scaled by s, so the result is T·R·S.
      float x=q.x,y=q.y,z=q.z,w=q.w;
      float x2=x+x,y2=y+y,z2=z+z,xx=x*x2,xy=x*y2,xz=x*z2,yy=y*y2,yz=y*z2,zz=z*z2,
        wx=w*x2,wy=w*y2,wz=w*z2,sx=s.x,sy=s.y,sz=s.z;
      var m=default(Matrix4x4);
      m.m00=(1-(yy+zz))*sx;m.m10=(xy+wz)*sx;m.m20=(xz-wy)*sx;m.m30=0;
      m.m01=(xy-wz)*sy;m.m11=(1-(xx+zz))*sy;m.m21=(yz+wx)*sy;m.m31=0;
      m.m02=(xz+wy)*sz;m.m12=(yz-wx)*sz;m.m22=(1-(xx+yy))*sz;m.m32=0;
      m.m03=p.x;m.m13=p.y;m.m23=p.z;m.m33=1;
      return m;
    }
    /// Translate(p)*quatToMatrix(q) in one step -- a wheel-bone's local matrix.
    public static Matrix4x4 Compose(in Vector3 p,in Quaternion q)=>Compose(in p,in q,Vector3.one);

    public static Matrix4x4 Mul(in Matrix4x4 a,in Matrix4x4 b){
      var r=default(Matrix4x4);
      // Both inputs are treated as affine: their bottom rows are never read and the result's is
      // forced to 0,0,0,1.
      r.m00=a.m00*b.m00+a.m01*b.m10+a.m02*b.m20;r.m01=a.m00*b.m01+a.m01*b.m11+a.m02*b.m21;r.m02=a.m00*b.m02+a.m01*b.m12+a.m02*b.m22;r.m03=a.m00*b.m03+a.m01*b.m13+a.m02*b.m23+a.m03;
      r.m10=a.m10*b.m00+a.m11*b.m10+a.m12*b.m20;r.m11=a.m10*b.m01+a.m11*b.m11+a.m12*b.m21;r.m12=a.m10*b.m02+a.m11*b.m12+a.m12*b.m22;r.m13=a.m10*b.m03+a.m11*b.m13+a.m12*b.m23+a.m13;
      r.m20=a.m20*b.m00+a.m21*b.m10+a.m22*b.m20;r.m21=a.m20*b.m01+a.m21*b.m11+a.m22*b.m21;r.m22=a.m20*b.m02+a.m21*b.m12+a.m22*b.m22;r.m23=a.m20*b.m03+a.m21*b.m13+a.m22*b.m23+a.m23;
      r.m30=0;r.m31=0;r.m32=0;r.m33=1;
      return r;
    }
    /// Cofactor over the 3x3 block; a singular block yields zeros.
    public static Matrix4x4 InverseAffine(in Matrix4x4 a){
      float c00=a.m11*a.m22-a.m12*a.m21,c01=a.m12*a.m20-a.m10*a.m22,c02=a.m10*a.m21-a.m11*a.m20;
      float det=a.m00*c00+a.m01*c01+a.m02*c02;
      // A zero determinant gives an all-zero 3x3 block, and the translation below then comes out
      // zero as well.
      float d=det!=0?1f/det:0;
      var r=default(Matrix4x4);
      r.m00=c00*d;r.m01=(a.m02*a.m21-a.m01*a.m22)*d;r.m02=(a.m01*a.m12-a.m02*a.m11)*d;
      r.m10=c01*d;r.m11=(a.m00*a.m22-a.m02*a.m20)*d;r.m12=(a.m02*a.m10-a.m00*a.m12)*d;
      r.m20=c02*d;r.m21=(a.m01*a.m20-a.m00*a.m21)*d;r.m22=(a.m00*a.m11-a.m01*a.m10)*d;
      // Translation is −R⁻¹·t, using the inverted block just filled in.
      r.m03=-(r.m00*a.m03+r.m01*a.m13+r.m02*a.m23);r.m13=-(r.m10*a.m03+r.m11*a.m13+r.m12*a.m23);r.m23=-(r.m20*a.m03+r.m21*a.m13+r.m22*a.m23);
      r.m30=0;r.m31=0;r.m32=0;r.m33=1;
      return r;
    }
    public static Vector3 MulPoint(in Matrix4x4 m,in Vector3 v)
      =>new Vector3(m.m00*v.x+m.m01*v.y+m.m02*v.z+m.m03,m.m10*v.x+m.m11*v.y+m.m12*v.z+m.m13,m.m20*v.x+m.m21*v.y+m.m22*v.z+m.m23);
    /// Y-up <-> GE X conjugation: negate row0 cols 1..3 and col0 rows 1..2.
    public static void Mirror(ref Matrix4x4 m){m.m01=-m.m01;m.m02=-m.m02;m.m03=-m.m03;m.m10=-m.m10;m.m20=-m.m20;}
    /// The engine's axis accumulators, axis-by-radian, exactly the sim's own quaternion pair.
    public static Quaternion AxisX(float rad){float t=rad*.5f;return new Quaternion((float)Math.Sin(t),0,0,(float)Math.Cos(t));}
    public static Quaternion AxisY(float rad){float t=rad*.5f;return new Quaternion(0,(float)Math.Sin(t),0,(float)Math.Cos(t));}
    public static Quaternion AxisZ(float rad){float t=rad*.5f;return new Quaternion(0,0,(float)Math.Sin(t),(float)Math.Cos(t));}
    /// A track's drive_axis: 0=X, 1=Y, 2=Z.
    public static Quaternion Axis(int axis,float rad)=>axis==1?AxisY(rad):axis==0?AxisX(rad):AxisZ(rad);

    /// a*b -> Unity order is b then a: v.(a*b) = (v.a).b.
    public static Quaternion QMul(in Quaternion a,in Quaternion b)=>new Quaternion(
      a.w*b.x+a.x*b.w+a.y*b.z-a.z*b.y,a.w*b.y+a.y*b.w+a.z*b.x-a.x*b.z,
      a.w*b.z+a.z*b.w+a.x*b.y-a.y*b.x,a.w*b.w-a.x*b.x-a.y*b.y-a.z*b.z);
  }
}
