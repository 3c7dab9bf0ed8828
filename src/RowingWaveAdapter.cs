/*
 * Reshapes the animated oar poses each frame so each oar's pitch follows the water under it, then
 * bends the rower's arms so the hands stay on the shaft. Apply first restores the bone rotations
 * it changed last call, computes one oar pose per crew port with Adapt, then solves both arms with
 * two-bone IK in SolveHands. If a grip is out of reach, Apply tries extra spine lean, then bisects
 * the oars back toward the authored pose. Filtered water heights persist between Apply calls until
 * ResetWater or Dispose. The final bone rotations are blended with the authored ones by weight.
 */
using System;
using UnityEngine;
namespace BetterRowing {
  // Post-animation drakkar water adaptation of the oars, with arm IK keeping the grip.
  public sealed class RowingWaveAdapter : IDisposable {
    public RowingWorldOar First;
    public RowingWorldOar Second;
    public bool Limited;
    public bool WaterAvailable;
    public float GripError;
    public float GripDrop;
    /// <summary>
    /// Reachable means both palms are within 2 mm of their targets and the palm midpoint sits at
    /// least 4 cm below the shoulder midpoint along the boat's up axis.
    /// </summary>
    private bool Reachable => GripError <= .002f && GripDrop >= .04f;
    /// <summary>
    /// Holds the arm bones, the palm offset and grip frame in hand space, the segment frames
    /// captured by Capture on each arm-solving Apply, and the upper and lower segment lengths a and
    /// b.
    /// </summary>
    private sealed class Arm {
      public Transform upper,lower,hand;
      public Vector3 palm;
      public Quaternion grip,upperFrame,lowerFrame;
      public float a,b;
    }
    private readonly Animator _animator;
    private readonly Transform _boat;
    private readonly Transform _hips,_spine;
    private readonly RowingAnimationProfile _profile;
    private readonly RowingPortData _portA,_portB;
    private readonly Arm _left,_right;
    private readonly Transform[] _bones;
    /// <summary>
    /// Seven slots, in the same order as _bones.
    /// </summary>
    private readonly Quaternion[] _before=new Quaternion[7];
    private float _extraLean;
    private bool _applied;
    /// <summary>
    /// Filtered desired water heights per port, relative to the pin; they are only meaningful while
    /// _hasA or _hasB is set.
    /// </summary>
    private float _deltaA,_deltaB;
    private bool _hasA,_hasB;
    public const float DrakkarWaveCorrectionDegrees=.25f;
    public RowingWaveAdapter(Animator animator,Transform boat,RowingAnimationProfile profile,RowingPortData[] ports) {
      _animator=animator;_boat=boat;_profile=profile;
      _hips=animator.GetBoneTransform(HumanBodyBones.Hips);
      _spine=animator.GetBoneTransform(HumanBodyBones.Spine);
      // For a two-sided profile (side 0), a matching port with positive side becomes B and the
      // other becomes A; if several ports match, the last one wins.
      foreach(var port in ports) if(port.boat==profile.boat && port.seat==profile.seat) { if(profile.side==0 && port.side>0) _portB=port; else _portA=port; }
      if(_portA==null || (profile.side==0 && _portB==null)) throw new InvalidOperationException("Wave adaptation requires fitted crew ports.");
      _left=CreateArm(true);_right=CreateArm(false);
      _bones=new[] {_spine,_left.upper,_left.lower,_left.hand,_right.upper,_right.lower,_right.hand};
    }
    private Arm CreateArm(bool left) {
      var arm=new Arm{upper=_animator.GetBoneTransform(left?HumanBodyBones.LeftUpperArm:HumanBodyBones.RightUpperArm),lower=_animator.GetBoneTransform(left?HumanBodyBones.LeftLowerArm:HumanBodyBones.RightLowerArm),hand=_animator.GetBoneTransform(left?HumanBodyBones.LeftHand:HumanBodyBones.RightHand)};
      var index=_animator.GetBoneTransform(left?HumanBodyBones.LeftIndexProximal:HumanBodyBones.RightIndexProximal);
      var middle=_animator.GetBoneTransform(left?HumanBodyBones.LeftMiddleProximal:HumanBodyBones.RightMiddleProximal);
      var little=_animator.GetBoneTransform(left?HumanBodyBones.LeftLittleProximal:HumanBodyBones.RightLittleProximal);
      if(arm.upper==null||arm.lower==null||arm.hand==null||index==null||middle==null||little==null) throw new InvalidOperationException("Wave arm rig is incomplete.");
      // The grip frame looks along the hand toward the middle finger, with its up axis built from
      // the little-to-index direction.
      var shaft=arm.hand.InverseTransformDirection(middle.position-arm.hand.position).normalized;
      var across=arm.hand.InverseTransformDirection(index.position-little.position).normalized;
      arm.grip=Quaternion.LookRotation(shaft,Vector3.Cross(across,shaft).normalized);
      // The palm point is 65% of the way from the hand bone to the centroid of the three proximal
      // finger bones.
      arm.palm=arm.hand.InverseTransformVector((index.position+middle.position+little.position)/3f-arm.hand.position)*.65f;
      return arm;
    }
    public void Restore() {
      if(!_applied) return;
      for(int i=0;i<_bones.Length;i++) if(_bones[i]!=null) _bones[i].localRotation=_before[i];
      _applied=false;
    }
    public void ResetWater() { _hasA=_hasB=false; }
    public void Dispose() { Restore(); ResetWater(); }
    private RowingWorldOar World(Vector3 position,Quaternion rotation) {
      return new RowingWorldOar{position=_hips.TransformPoint(position),rotation=(_hips.rotation*rotation).normalized};
    }
    public void Apply(RowingOarFrame authored,float phase,float weight,IRowingWater water,float dt,bool animateArms=true) {
      // Restore runs first so the bones read below hold this frame's animation and not last
      // frame's IK.
      Restore();
      Limited=false;WaterAvailable=true;GripError=0;_extraLean=0;
      var authoredFirst=World(authored.position,authored.rotation);
      var authoredSecond=World(authored.secondPosition,authored.secondRotation);
      First=Adapt(authoredFirst,_portA,phase,water,0,dt,ref _deltaA,ref _hasA);
      if(_portB!=null) Second=Adapt(authoredSecond,_portB,phase,water,1,dt,ref _deltaB,ref _hasB);
      // Oar poses are still adapted when arms are off or weight is zero; only the IK is skipped.
      if(!animateArms || weight<=0) return;
      for(int i=0;i<_bones.Length;i++) _before[i]=_bones[i].localRotation;
      _applied=true;
      Capture(_left);Capture(_right);
      // The fully adapted poses are kept here because the bisection below overwrites First and
      // Second.
      var target=First;var secondTarget=Second;
      SolveHands();
      // Leans the spine 2, 4, … up to 10 degrees only while the hands miss the target yet stay low
      // enough.
      for(int n=1;GripError>0.002f && GripDrop>=.04f && n<=5;n++) { _extraLean=n*2;ResetArms();SolveHands(); }
      // Bisects between zero and the lean found, keeping the smallest reachable value; with 4
      // degrees found, seven halvings leave it within 4/128 ≈ 0.03 degrees.
      if(_extraLean>0 && Reachable) { float lo=0,hi=_extraLean;for(int n=0;n<7;n++) { _extraLean=(lo+hi)*.5f;ResetArms();SolveHands();if(Reachable) hi=_extraLean;else lo=_extraLean; } _extraLean=hi;ResetArms();SolveHands(); }
      if(!Reachable) {
        // Here u=0 is the authored oar pose and u=1 the adapted one; eight halvings keep the
        // largest reachable u, and lo stays 0 if none is reachable.
        Limited=true;float lo=0,hi=1;
        for(int n=0;n<8;n++) {
          float u=(lo+hi)*.5f;
          First=Between(authoredFirst,target,_portA,u);if(_portB!=null)Second=Between(authoredSecond,secondTarget,_portB,u);ResetArms();SolveHands();
          if(Reachable)lo=u;else hi=u;
        }
        First=Between(authoredFirst,target,_portA,lo);if(_portB!=null)Second=Between(authoredSecond,secondTarget,_portB,lo);ResetArms();SolveHands();
      }
      // Weight is clamped to 0..1, so values above 1 give the full IK pose.
      for(int i=0;i<_bones.Length;i++) _bones[i].localRotation=Quaternion.Slerp(_before[i],_bones[i].localRotation,Mathf.Clamp01(weight));
    }
    // Every candidate resolves from the authored cycle, including its lean.
    private void ResetArms() { for(int i=0;i<_bones.Length;i++) _bones[i].localRotation=_before[i]; if(_extraLean>0)_spine.rotation=Quaternion.AngleAxis(_extraLean,_animator.transform.right)*_spine.rotation; }
    /// <summary>
    /// The shaft point that lay on the pin, measured along the original shaft, is moved back onto
    /// the pin after the rotation blend, so the oar pivots about the pin.
    /// </summary>
    private RowingWorldOar Between(RowingWorldOar original,RowingWorldOar target,RowingPortData port,float amount) {
      var q=Quaternion.Slerp(original.rotation,target.rotation,amount).normalized;
      var pin=_boat.TransformPoint(port.position);
      float offset=Vector3.Dot(pin-original.position,original.rotation*Vector3.right);
      return new RowingWorldOar{position=pin-q*Vector3.right*offset,rotation=q};
    }
    private RowingWorldOar Adapt(RowingWorldOar authored,RowingPortData port,float phase,IRowingWater water,int index,float dt,ref float filtered,ref bool initialized) {
      var pin=_boat.TransformPoint(port.position);
      var axis=authored.rotation*Vector3.right;
      float offset=Vector3.Dot(pin-authored.position,axis);
      // Inboard is the distance along the shaft from the pin to the inner water sample, at 92% of
      // reach measured from the oar's origin.
      float inboard=_profile.reach*0.92f-offset;
      var forward=Vector3.ProjectOnPlane(axis,_boat.up).normalized;
      float neutral=Mathf.Asin(Mathf.Clamp(Vector3.Dot(axis,_boat.up),-1,1));
      float fraction=RowingMotion.Sample(phase,1).Lift/26f;
      float neutralSwing=Mathf.Lerp(-RowingSeatSupport.PullDepth(_profile.boat),(RowingSeatSupport.ReturnClearance(_profile.boat)),fraction);
      float pitch=neutral;
      // Gives up when the handle is shorter than 0.5, the shaft is nearly parallel to the boat's
      // up axis, or the boat tilts past 60 degrees (up.y below 0.5).
      if(inboard<.5f || forward.sqrMagnitude<.5f || _boat.up.y<.5f) { Limited=true;return authored; }
      float desired=0;
      for(int i=0;i<3;i++) {
        var shaft=forward*Mathf.Cos(pitch)+_boat.up*Mathf.Sin(pitch);
        var inward=pin+shaft*inboard;
        var outward=pin+shaft*(_profile.reach-offset);
        float a=water.Height(inward,index),b=water.Height(outward,index);
        // A non-finite or very low height counts as no water, and the filter is cleared so the
        // next valid sample snaps.
        if(!Finite(a) || !Finite(b) || a<-9990 || b<-9990) { initialized=false;WaterAvailable=false;return authored; }
        // The target height lies between the lower and the higher of the two samples, placed by
        // the lift fraction.
        desired=Mathf.Lerp(Mathf.Min(a,b),Mathf.Max(a,b),fraction)-pin.y;
        float horizontal=Mathf.Sqrt(forward.y*forward.y+_boat.up.y*_boat.up.y);
        float dry=(desired+neutralSwing)/(inboard*horizontal);
        if(Mathf.Abs(dry)>.98f) Limited=true;
        // The shaft's world height is forward.y·cos p + up.y·sin p = h·sin(p + atan2(forward.y,
        // up.y)), so p is that arcsine minus the atan2 term; three passes resample the water at
        // the new pitch.
        pitch=Mathf.Asin(Mathf.Clamp(dry,-.98f,.98f))-Mathf.Atan2(forward.y,_boat.up.y);
      }
      // Exponential smoothing with a 0.035 s time constant, dt capped at 0.25 s; for example
      // dt=0.035 gives 1−e⁻¹ ≈ 0.63, and dt≤0 snaps.
      float responseMax=dt<=0?1:1-Mathf.Exp(-Mathf.Min(dt,.25f)/.035f);
      // Jumps larger than 1.5 snap instead of easing.
      if(!initialized || Mathf.Abs(filtered-desired)>1.5f) filtered=desired; else filtered=Mathf.Lerp(filtered,desired,responseMax);
      initialized=true;
      float h=Mathf.Sqrt(forward.y*forward.y+_boat.up.y*_boat.up.y);
      pitch=Mathf.Asin(Mathf.Clamp((filtered+neutralSwing)/(inboard*h),-.98f,.98f))-Mathf.Atan2(forward.y,_boat.up.y);
      float sidePitch=Mathf.Abs(Vector3.Dot(forward,_boat.right));
      // The port's half height, less 0.035, bounds the pitch through its side-on part, then the
      // result is further capped at −65 and +35 degrees.
      float pitchLimit=Mathf.Atan(Mathf.Max(.01f,port.size.y*.5f-.035f)*sidePitch/.06f);
      float min=-Mathf.Min(pitchLimit,65*Mathf.Deg2Rad),max=Mathf.Min(pitchLimit,35*Mathf.Deg2Rad);
      float clamped=Mathf.Clamp(pitch,min,max);
      if(_profile.boat=="VikingShip_Ashlands") { float cap=DrakkarWaveCorrectionDegrees*Mathf.Deg2Rad;clamped=Mathf.Clamp(clamped,neutral-cap,neutral+cap); }
      // Limited is only ever set in Adapt, never cleared, so it stays true if either port was
      // limited.
      Limited|=Mathf.Abs(pitch-clamped)>.0001f;
      var shaftNow=forward*Mathf.Cos(clamped)+_boat.up*Mathf.Sin(clamped);
      var newAxis=(Quaternion.FromToRotation(axis,shaftNow)*authored.rotation).normalized;
      return new RowingWorldOar{position=pin-newAxis*Vector3.right*offset,rotation=newAxis};
    }
    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    private void Capture(Arm arm) {
      var f=arm.lower.position-arm.upper.position;
      var t=arm.hand.position-arm.lower.position;
      var side=Vector3.Cross(f,t).normalized;
      // A straight arm gives no bend plane, so the character's forward, made perpendicular to the
      // upper arm, stands in.
      if(side.sqrMagnitude<.5f) side=Vector3.ProjectOnPlane(_animator.transform.forward,f).normalized;
      // Each frame stores the bone's rotation relative to a look frame along its segment, so
      // SolveArm can set the bone from a direction alone.
      arm.upperFrame=Quaternion.Inverse(arm.upper.rotation)*Quaternion.LookRotation(f,side);
      arm.lowerFrame=Quaternion.Inverse(arm.lower.rotation)*Quaternion.LookRotation(t,side);
      arm.a=f.magnitude;arm.b=t.magnitude;
    }
    // Shoulder/elbow are changed with 2 bone analytic IK.
    private void SolveHands() {
      var shaftA=First.rotation*Vector3.right;
      var shaftB=_portB!=null? Second.rotation*Vector3.right:shaftA;
      // A one-sided profile puts both hands on the first oar, 0.30 and 0.08 along the shaft,
      // swapped by side; side 0 puts each hand on its own oar at 0.08.
      var palmA=First.position+shaftA*(_profile.side<0?.30f:.08f);
      var palmB=_profile.side==0?Second.position+shaftB*.08f:First.position+shaftA*(_profile.side<0?.08f:.30f);
      SolveArm(_left,palmA+_boat.up*.022f,shaftA,-1);SolveArm(_right,palmB+_boat.up*.022f,shaftB,1);
      GripError=Mathf.Max(Vector3.Distance(_left.hand.TransformPoint(_left.palm),palmA+_boat.up*.022f),Vector3.Distance(_right.hand.TransformPoint(_right.palm),palmB+_boat.up*.022f));
      // GripDrop is how far the palm midpoint lies below the shoulder midpoint along the boat's up
      // axis.
      GripDrop=Vector3.Dot((_left.upper.position+_right.upper.position-_left.hand.TransformPoint(_left.palm)-_right.hand.TransformPoint(_right.palm))*.5f,_boat.up);
    }
    private Quaternion Grip(Arm arm,Vector3 shaft,int side,Vector3 forearm) {
      return RowingOrientation.OverhandGrip(shaft,side,arm.grip,forearm,_animator.transform,_boat.up);
    }
    private void SolveArm(Arm arm,Vector3 palm,Vector3 shaft,int side) {
      var grip=Grip(arm,shaft,side,palm-arm.lower.position);
      for(int iter=0;iter<12;iter++) {
        var wrist=palm-grip*Vector3.Scale(arm.palm,arm.hand.lossyScale);
        var shoulder=arm.upper.position;
        var to=wrist-shoulder;
        var dir=to.normalized;
        // Clamping keeps the shoulder–elbow–wrist triangle valid when the target is too near or
        // too far.
        float distance=Mathf.Clamp(to.magnitude,Mathf.Abs(arm.a-arm.b)+.001f,arm.a+arm.b-.001f);
        var candidateBend=Vector3.ProjectOnPlane(_animator.transform.right*(side*1.2f)-_animator.transform.forward*.55f-_boat.up*.12f,dir).normalized;
        if(candidateBend.sqrMagnitude<.5f) candidateBend=Vector3.Cross(dir,_boat.up).normalized;
        // By the law of cosines, along is how far the elbow's foot lies along the shoulder–wrist
        // line.
        float along=(arm.a*arm.a-arm.b*arm.b+distance*distance)/(2*distance);
        // The elbow swings toward the character's right times side, a little back and down,
        // projected off the reach line.
        var elbow=shoulder+dir*along+candidateBend*Mathf.Sqrt(Mathf.Max(0,arm.a*arm.a-along*along));
        var target=shoulder+dir*distance;
        var bend=Vector3.Cross(elbow-shoulder,target-elbow).normalized;
        if(bend.sqrMagnitude<.5f) bend=Vector3.Cross(dir,candidateBend).normalized;
        arm.upper.rotation=Quaternion.LookRotation(elbow-shoulder,bend)*Quaternion.Inverse(arm.upperFrame);
        arm.lower.rotation=Quaternion.LookRotation(target-arm.lower.position,bend)*Quaternion.Inverse(arm.lowerFrame);
        // Each pass moves the grip 35% toward the grip fitted to the new forearm, then recomputes
        // the wrist from it; the last pass skips this.
        if(iter<11) grip=Quaternion.Slerp(grip,Grip(arm,shaft,side,arm.hand.position-arm.lower.position),.35f);
      }
      arm.hand.rotation=grip;
    }
  }
}
