/*
 * Drives a MechJeb aircraft autopilot through reflection, so NAV can own its roll target while
 * MechJeb's roll hold does the flying. MechJebAdapter finds the controller on a vessel, saves the
 * horizontal-mode state in Acquire, writes bank commands through WriteBank and puts the saved
 * state back in Release. lastRollTarget records every value written, so a RollTarget or hold-flag
 * change made elsewhere counts as lost ownership. MechJebYawBridge keeps a static map from each
 * controller to an ownership check, which the patched Drive consults.
 */
using System;
using System.Linq;
using System.Reflection;

namespace WaypointNavigator
{
    public sealed class MechJebAdapter
    {
        private object controller, core;
        private bool acquired,acquiring,priorHeading,priorRoll;
        private double priorRollTarget,lastRollTarget;
        public bool YawBridgeActive{get;private set;}
        /// <summary>
        /// Fields are tried before properties, and a name that is neither leads to a
        /// NullReferenceException. Set writes only fields, and Call finds only public parameterless
        /// methods.
        /// </summary>
        private static object Get(object o,string name){var t=o.GetType();var f=t.GetField(name);if(f!=null)return f.GetValue(o);return t.GetProperty(name).GetValue(o,null);}
        private static void Set(object o,string name,object value){o.GetType().GetField(name).SetValue(o,value);}
        private static void Call(object o,string name){o.GetType().GetMethod(name,Type.EmptyTypes).Invoke(o,null);}
        /// <summary>
        /// Only the first MechJebCore with a master and an airplane module is used. If that one
        /// lacks a required field, Find throws instead of trying further modules.
        /// </summary>
        public static MechJebAdapter Find(Vessel vessel)
        {
            foreach(var part in vessel.parts)foreach(var module in part.Modules)
            if(module.GetType().FullName=="MuMech.MechJebCore")
            {
                var mj=Get(module,"MasterMechJeb");if(mj==null)continue;
                var air=Get(mj,"Airplane");if(air==null)continue;
                foreach(var n in new[]{"HeadingTarget","HeadingHoldEnabled","RollHoldEnabled","RollTarget","BankAngle","RollLimit"})
                if(air.GetType().GetField(n)==null)throw new InvalidOperationException("Incompatible MechJeb: missing "+n);
                return new MechJebAdapter{core=mj,controller=air};
            }
            throw new InvalidOperationException("No compatible MechJeb aircraft controller on this vessel");
        }
        public object Controller{get{return controller;}}
        /// <summary>
        /// Find runs again on each call and throws if the controller is gone. The references must
        /// match, not just the types.
        /// </summary>
        public bool Matches(Vessel vessel){var a=Find(vessel);return core==a.core&&controller==a.controller;}
        private void CheckConflict()
        {
            if(!(bool)Get(core,"running"))throw new InvalidOperationException("MechJeb disabled");
            var attitude=Get(core,"Attitude");if(attitude!=null&&(bool)Get(attitude,"Enabled"))throw new InvalidOperationException("Disengage other MechJeb attitude control before NAV");
        }
        private void ReadBankLimits(out double roll,out double bank)
        {
            object rollLimit=Get(controller,"RollLimit");
            // RollLimit may be a plain double or an object whose Val member holds the number.
            roll=rollLimit is double?(double)rollLimit:Convert.ToDouble(Get(rollLimit,"Val"));
            bank=(double)Get(controller,"BankAngle");
            if(double.IsNaN(roll)||double.IsInfinity(roll)||double.IsNaN(bank)||double.IsInfinity(bank)||roll<0||bank<0)throw new InvalidOperationException("Invalid MechJeb bank limit");
        }
        public double EffectiveBankLimit{get{double roll,bank;ReadBankLimits(out roll,out bank);return Math.Min(roll,bank);}}
        /// <summary>
        /// Names the smaller limit. Roll 30 and bank 25 give "(MechJeb Bank)", and limits within
        /// 1e-6 of each other give "(MechJeb)".
        /// </summary>
        public string BankLimitSource{get{double roll,bank;ReadBankLimits(out roll,out bank);return Math.Abs(roll-bank)<=1e-6?"(MechJeb)":(roll<bank?"(MechJeb Roll)":"(MechJeb Bank)");}}
        public double CurrentHeading{get{return (double)Get(Get(core,"VesselState"),"currentHeading");}}
        public double ActualBank{get{return -(double)Get(Get(core,"VesselState"),"currentRoll");}}
        public double LastEffectiveBankCommand{get{return lastRollTarget;}}
        public void Acquire()
        {
            if(acquired)throw new InvalidOperationException("NAV already owns roll control");
            CheckConflict();
            if(!(bool)Get(controller,"Enabled"))throw new InvalidOperationException("Enable MechJeb Aircraft Autopilot first");
            // Reading the limit here makes bad limits fail before any controller state is written.
            var limit=EffectiveBankLimit;
            priorHeading=(bool)Get(controller,"HeadingHoldEnabled");
            priorRoll=(bool)Get(controller,"RollHoldEnabled");
            priorRollTarget=(double)Get(controller,"RollTarget");
            // Set before any writes, so the catch below can call Release and restore the saved
            // state. acquiring stays set until the acquisition has succeeded.
            acquired=acquiring=true;
            try{
            // Heading hold is switched back off right after EnableHeadingHold. OwnsRoll below
            // needs RollHoldEnabled to be true, so acquisition fails unless that call left roll
            // hold on.
            Call(controller,"EnableHeadingHold");Set(controller,"HeadingHoldEnabled",false);
            Set(controller,"RollTarget",0.0);lastRollTarget=0.0;
            if(!OwnsRoll())throw new InvalidOperationException("MechJeb native roll control unavailable");
            // A MechJeb build whose IL digests are not the verified ones flies on without the yaw
            // bridge.
            try{MechJebYawBridge.Attach(controller,OwnsRoll);YawBridgeActive=true;}catch(UnsupportedYawBridgeException){YawBridgeActive=false;}
            acquiring=false;
            }catch{Release();throw;}
        }
        /// <summary>
        /// Also the delegate handed to the yaw bridge. There, CheckConflict throws when another
        /// attitude mode engages, and YawEnabled turns that into false.
        /// </summary>
        private bool OwnsRoll(){CheckConflict();return acquired && (bool)Get(core,"running") && (bool)Get(controller,"Enabled") && !(bool)Get(controller,"HeadingHoldEnabled") && (bool)Get(controller,"RollHoldEnabled") && Math.Abs((double)Get(controller,"RollTarget")-lastRollTarget)<1e-3;}
        public void CheckOwnership()
        {
            CheckConflict();
            // A roll target more than 1e-3 away from the last written value means someone else
            // wrote it, and the session ends.
            if(!acquired || !(bool)Get(controller,"Enabled") || !(bool)Get(controller,"RollHoldEnabled") || (bool)Get(controller,"HeadingHoldEnabled") || Math.Abs((double)Get(controller,"RollTarget")-lastRollTarget)>1e-3)
            {
                throw new InvalidOperationException("MechJeb horizontal mode changed; NAV released");
            }
        }
        public double WriteBank(double demand)
        {
            CheckOwnership();
            if(double.IsNaN(demand)||double.IsInfinity(demand))throw new InvalidOperationException("Invalid Kramax bank demand");
            // The limit is read again here, so a limit changed in MechJeb applies to the very next
            // write. The clamped value is what gets stored and returned.
            demand=Sphere.Clamp(demand,-EffectiveBankLimit,EffectiveBankLimit);
            Set(controller,"RollTarget",demand);lastRollTarget=demand;
            return demand;
        }
        public string Diagnostic(){
            // Any member missing on the controller makes Get throw; NavSession's telemetry catches
            // that.
            return "actualBank="+ActualBank.ToString("F1")+" commandedBank="+lastRollTarget.ToString("F1")+" rollTarget="+Get(controller,"RealRollTarget")+" rollError="+Get(controller,"RollErr")+" rollOutput="+Get(controller,"RollAct")+" sideslip="+Get(controller,"CurrYaw")+" yawTarget="+Get(controller,"RealYawTarget")+" yawOutput="+Get(controller,"YawAct");}
        public void Release(bool restoreHorizontalControl=true)
        {
            // Detach runs even when nothing was acquired, so the bridge stops reporting ownership
            // on every exit path.
            MechJebYawBridge.Detach(controller);YawBridgeActive=false;
            if(!acquired)return;
            acquired=false;
            // If another party changed the mode since the last write, their settings are left
            // alone. A failed Acquire is NAV's own partial write, so the saved state is restored.
            if(!acquiring&&((bool)Get(controller,"HeadingHoldEnabled") || !(bool)Get(controller,"RollHoldEnabled") || Math.Abs((double)Get(controller,"RollTarget")-lastRollTarget)>=1e-3))return;
            acquiring=false;
            // With restore off, both holds are switched off instead of returning to the saved
            // mode.
            if(!restoreHorizontalControl)
            {
                Set(controller,"HeadingHoldEnabled",false);Set(controller,"RollHoldEnabled",false);
                return;
            }
            Set(controller,"RollTarget",priorRollTarget);
            // Heading hold resumes on the current heading rather than on a target saved before
            // NAV.
            if(priorHeading){Set(controller,"HeadingTarget",CurrentHeading);Call(controller,"EnableHeadingHold");}
            else Set(controller,"RollHoldEnabled",priorRoll);
        }
    }

    public static class MechJebYawBridge
    {
        static readonly System.Collections.Generic.Dictionary<object,Func<bool>> owners=new System.Collections.Generic.Dictionary<object,Func<bool>>();
        public static void Attach(object controller,Func<bool> owned){HarmonyYawPatch.Install(controller.GetType());owners[controller]=owned;}
        public static void Detach(object controller){if(controller!=null)owners.Remove(controller);}
        public static bool YawEnabled(object controller)
        {
            // With heading hold on, the unpatched behaviour is kept. Otherwise yaw runs only while
            // the owner check says NAV still owns roll, and any exception counts as not owned.
            if((bool)controller.GetType().GetField("HeadingHoldEnabled").GetValue(controller))return true;
            try{Func<bool> owner;return owners.TryGetValue(controller,out owner)&&owner();}catch{return false;}
        }
    }
}
