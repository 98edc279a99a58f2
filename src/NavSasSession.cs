/*
 * Switches SAS off during sustained turns and back on after sustained level flight, and detects
 * anyone else changing SAS. A step counts as turning when actual or commanded bank exceeds 5
 * degrees. Three seconds of continuous turning turn SAS off, and five seconds of continuous level
 * flight turn it on; each timer resets whenever the other condition holds. Begin must come first,
 * Check and Update run each step, and End releases roll control and puts SAS back if this session
 * switched it off.
 */
using System;

namespace WaypointNavigator {
public sealed class NavSasSession {
 public const double BankThresholdDegrees=5d,SasOffDelaySeconds=3d,SasOnDelaySeconds=5d;
 Func<bool> read;Action<bool> write;bool expectedSas,externalOverride,initialized,internalFailure,turning,turnedOff;
 double sasOffSeconds;double sasOffCompensation,recoverySeconds,recoveryCompensation,lastActualBank,lastCommandedBank;
 public string Status{get{ return expectedSas?"NAV engaged — SAS stabilizing":(turning?"NAV engaged — SAS off (turning)":"NAV engaged — SAS recovery");}}
 public Action<string> Log=_ignored=>{};
 static bool Finite(double value){return !(double.IsNaN(value)||double.IsInfinity(value));}
 /// <summary>
 /// internalFailure and expectedSas are set before the write, so a write that throws or fails
 /// verification leaves Check failing and lets End try to restore SAS.
 /// </summary>
 void Transition(bool enabled,double actual,double commanded){internalFailure=true;expectedSas=enabled;turnedOff=!enabled;write(enabled);if(read()!=enabled)throw new InvalidOperationException("SAS write verification failed");internalFailure=false;Log("SAS "+(enabled?"ON":"OFF")+" actualBank="+actual+" commandedBank="+commanded);}
 public void Begin(Func<bool> readSas,Action<bool> writeSas,double initialActualBank)
 {
  if(initialized)throw new InvalidOperationException("SAS session already active");
  if(readSas==null||writeSas==null)throw new ArgumentNullException();
  // SAS that is off at Begin is treated as recovery, so five seconds of level flight will switch
  // it on.
  lastActualBank=initialActualBank;lastCommandedBank=0;expectedSas=readSas();read=readSas;write=writeSas;initialized=true;externalOverride=false;internalFailure=false;turnedOff=false;ResetRecovery();ResetShutdown();
  if(!Finite(initialActualBank))throw new InvalidOperationException("Invalid actual bank");turning=Math.Abs(initialActualBank)>BankThresholdDegrees;
 }
 public void Check()
 {
  if(!initialized)throw new InvalidOperationException("SAS session not initialized");
  if(internalFailure)throw new InvalidOperationException("SAS transition failed");
  if(read()!=expectedSas){externalOverride=true;throw new InvalidOperationException("NAV disengaged: external SAS override");}
 }
 public void Update(double actualBank,double commandedBank,double dt)
 {
  Check();if(!Finite(actualBank)||!Finite(commandedBank)||!Finite(dt)||dt<=0)
  {
   ResetRecovery();ResetShutdown();throw new InvalidOperationException("Invalid SAS bank or physics timestep");
  }
  lastActualBank=actualBank;
  lastCommandedBank=commandedBank;
  turning=Math.Max(Math.Abs(actualBank),Math.Abs(commandedBank))>BankThresholdDegrees;
  if(turning)
  {
   ResetRecovery();
   if(expectedSas)
   {
    // Compensated summation: the rounding lost when adding dt is kept in sasOffCompensation and
    // subtracted on the next step, so many small steps add up close to the real elapsed time. At
    // dt 0.02 s, about 150 turning steps switch SAS off.
    double addition=dt-sasOffCompensation,next=sasOffSeconds+addition;sasOffCompensation=(next-sasOffSeconds)-addition;sasOffSeconds=next;
    if(sasOffSeconds>=SasOffDelaySeconds){Transition(false,actualBank,commandedBank);ResetShutdown();return;}
   }
   else{ResetShutdown();return;}
  }
  else
  {
   ResetShutdown();
   if(!expectedSas)
   {
    double addition=dt-recoveryCompensation,next=recoverySeconds+addition;recoveryCompensation=(next-recoverySeconds)-addition;recoverySeconds=next;
    if(recoverySeconds>=SasOnDelaySeconds){Transition(true,actualBank,commandedBank);return;}
   }
   else ResetRecovery();
  }
 }
 void ResetShutdown(){sasOffSeconds=0;sasOffCompensation=0;}
 public void ResetRecovery(){recoverySeconds=0;recoveryCompensation=0;}
 public void End(Action<bool> release,bool vesselValid=true)
 {
  // read and write are captured before they are cleared, so the cleanup below can still use them.
  var target=write;var readTarget=read;bool disable=turnedOff||internalFailure;
  bool released=externalOverride;
  // A final check for an external override. If reading SAS throws, the finally still ends the
  // session.
  try{if(vesselValid&&initialized&&!internalFailure&&!externalOverride)externalOverride=read()!=expectedSas;}
  finally{
   released=externalOverride;read=null;write=null;initialized=false;ResetRecovery();ResetShutdown();
   // Horizontal control is restored only when nobody else changed SAS.
   try{release(!released);}finally
   {
    // SAS comes back on only when this session turned it off. The write is verified by reading it
    // back.
    if(vesselValid&&target!=null&&!released&&disable){target(true);if(!readTarget())throw new InvalidOperationException("SAS restoration verification failed");Log("SAS ON (cleanup) actualBank="+lastActualBank+" commandedBank="+lastCommandedBank);}
   }
  }
 }
}
}
