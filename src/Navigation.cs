/*
 * Follows a plan leg by leg, from an origin point to the Active waypoint. Start sums the leg
 * lengths and picks the first origin. Each Step refreshes the shared Status, moves Active past
 * reached waypoints, and turns cross-track error into a turn demand through CourseDemand and the
 * velocity PID. Start must come before Step or ReadFlightData.
 */
using System;
using System.Collections.Generic;

namespace WaypointNavigator {
    public class Waypoint {
        public Geo Position;
        public double Altitude;
        public string Name;
        public readonly Dictionary<string,string> Flags=new Dictionary<string,string>();
        public bool HasFlag(string name){string v;return Flags.TryGetValue(name,out v)&&string.Equals(v,"true",StringComparison.OrdinalIgnoreCase);}
    }
    public class Plan {
        public string Name, Description, Planet;
        public readonly List<Waypoint> Points=new List<Waypoint>();
    }
    public class Navigation {
        const double Slowest=0.05;
        public Plan Plan;
        public int Active;
        public bool Complete;
        public bool HasDemand;
        public KramaxPort.CourseStatus Status { get; private set; } = new KramaxPort.CourseStatus();
        public double Progress,Total,InitialDistance,TurnDemand;
        public double DesiredCrossTrackVelocity;
        Geo origin;
        KramaxPort.Body body;
        double[] cumulative;
        double bankLimit=30.0;
        KramaxPort.PID_Controller velocityPid;
        public double CrossTrack { get { return Status.dXt; } }
        public double CrossTrackVelocity { get { return Status.vXt; } }
        public double DistanceToTarget { get { return Status.directDistance; } }
        public double BankLimit {
            get { return bankLimit; }
            set {
                // Rejects NaN, infinite and negative limits. It then pushes ±value into the PID
                // output range and clamps the current demand, so a demand of 40 under a new limit
                // of 25 becomes 25.
                if (double.IsNaN(value)||double.IsInfinity(value)||value<0.0) throw new ArgumentOutOfRangeException("BankLimit");
                bankLimit=value;
                if (velocityPid!=null) { velocityPid.OutMin=-value; velocityPid.OutMax=value; }
                TurnDemand=Sphere.Clamp(TurnDemand,-value,value);
            }
        }
        public void Start(Plan plan, Geo position, double radius, int target, double timestamp=0){
            if(plan==null||plan.Points.Count==0||target<0||target>=plan.Points.Count||radius<=0)throw new ArgumentException("Invalid route");
            Plan=plan;Active=target;body=new KramaxPort.Body{Radius=radius};Complete=HasDemand=false;TurnDemand=0.0;
            // Targets flagged RW or FAF keep the planned leg from the previous waypoint; any other
            // target is flown direct from the current position.
            origin=target>0&&(plan.Points[target].HasFlag("RW")||plan.Points[target].HasFlag("FAF"))?plan.Points[target-1].Position:position;
            // cumulative[i] is the route length up to point i. Legs of 10000 and 5000 give 0,
            // 10000 and 15000, so Total is 15000 and target 1 starts Progress at 10000.
            cumulative=new double[plan.Points.Count];for(int i=1;i<cumulative.Length;i++)cumulative[i]=cumulative[i-1]+Sphere.Distance(plan.Points[i-1].Position,plan.Points[i].Position,radius);
            Total=cumulative[cumulative.Length-1];Progress=cumulative[target];
            InitialDistance=Sphere.Distance(position,plan.Points[target].Position,radius);
            Status=new KramaxPort.CourseStatus();UpdateData(position,timestamp);
            velocityPid=new KramaxPort.PID_Controller(new double[]{4.0,0.8,2.0,-bankLimit,bankLimit,-1.0,1.0,1.0,1.0});
            velocityPid.skipDerivative=true;velocityPid.SetPoint=double.IsNaN(Status.vC)?0.0:Status.vC;
            if(!double.IsNaN(Status.vC))velocityPid.BumplessSetPoint=0.0;
        }
        /// <summary>
        /// Sums the same legs without using any state, so it works on a Navigation that was never
        /// started.
        /// </summary>
        public double StoredTotal(Plan plan,double radius){double t=0;for(int i=1;i<plan.Points.Count;i++)t+=Sphere.Distance(plan.Points[i-1].Position,plan.Points[i].Position,radius);return t;}
        void UpdateData(Geo position,double timestamp){
            double previous=Status.dXt;double prevDist=Status.currentDistance;
            // A fresh Status has a NaN timestamp, so dt is NaN and the first update after creating
            // it yields no rates.
            double dt=timestamp-Status.timestamp;
            KramaxPort.CourseUtils.CrossTrackError(body,origin.Lat,origin.Lon,Plan.Points[Active].Position.Lat,Plan.Points[Active].Position.Lon,position.Lat,position.Lon,Status);
            // beenValid latches once fraction lies strictly between 0 and 1, and it is never
            // cleared on this Status.
            if(!Status.beenValid&&0<Status.fraction&&Status.fraction<1)Status.beenValid=true;
            Status.timestamp=timestamp;
            // If dXt goes from 100 to 90 and currentDistance from 5000 to 4950 over 0.5 s, vXt is
            // -20 and the closing speed vC is 100.
            if(dt>0&&!double.IsNaN(Status.dXt-previous)&&!double.IsNaN(prevDist-Status.currentDistance)){Status.vXt=(Status.dXt-previous)/dt;Status.vC=(prevDist-Status.currentDistance)/dt;}
            else Status.vXt=Status.vC=double.NaN;
        }
        public void ReadFlightData(Geo pos,out double cross,out double distance){
            // Works on a scratch CourseStatus, so display reads leave Status and its rate history
            // untouched.
            KramaxPort.CourseStatus s=new KramaxPort.CourseStatus();
            KramaxPort.CourseUtils.CrossTrackError(body,origin.Lat,origin.Lon,Plan.Points[Active].Position.Lat,Plan.Points[Active].Position.Lon,pos.Lat,pos.Lon,s);
            cross=s.dXt;distance=s.directDistance;
        }
        public static bool ShouldSequence(KramaxPort.CourseStatus status,bool hasNext,bool approach,double nextCourse,double speed){
            if(!status.beenValid)return false;
            if(status.distanceTraveled>=status.courseDistance-10.0)return true;
            // For ordinary waypoints with a next leg, delta is the smaller angle between the legs
            // (350 and 10 give 20). Sequencing happens once currentDistance/speed drops below
            // delta/3, which is 6.7 s, or 667 at speed 100.
            if(hasNext&&!approach&&speed>0.0){double delta=Math.Abs(nextCourse-status.courseBearing);if(delta>180.0)delta=360.0-delta;return status.currentDistance/speed<delta/3.0;}
            return false;
        }
        public void Step(Geo position,double speed,double timestamp,double stepSeconds){
            if(Plan==null||Complete)return;
            if(stepSeconds<=0.0||double.IsNaN(stepSeconds)||double.IsInfinity(stepSeconds))throw new ArgumentException("Invalid physics step");
            HasDemand=false;UpdateData(position,timestamp);
            for(int skip=0;skip<Plan.Points.Count;skip++){
                bool hasNext=Active+1<Plan.Points.Count;Waypoint current=Plan.Points[Active];
                bool approach=current.HasFlag("FAF")||current.HasFlag("RW")||current.HasFlag("Stop");
                double nextCourse=hasNext?Sphere.Bearing(current.Position,Plan.Points[Active+1].Position):0.0;
                if(Sphere.Distance(origin,current.Position,body.Radius)<0.001||ShouldSequence(Status,hasNext,approach,nextCourse,speed)){
                    if(!hasNext){Complete=true;TurnDemand=0.0;Progress=Total;return;}
                    // The next leg starts at the reached waypoint with a fresh Status, so its
                    // rates are NaN and this step produces no demand.
                    origin=current.Position;Active++;Status=new KramaxPort.CourseStatus();UpdateData(position,timestamp);continue;
                }
                break;
            }
            // Progress only grows and is capped at Total: with cumulative[Active-1] at 10000 and
            // 2000 travelled, it becomes 12000.
            if(Active>0&&!double.IsNaN(Status.distanceTraveled)) Progress=Math.Max(Progress,Math.Min(Total,cumulative[Active-1]+Math.Max(0.0,Status.distanceTraveled)));
            double desired,turn=CourseDemand(Status,speed,stepSeconds,velocityPid,out desired);
            if(double.IsNaN(turn))return;
            if(double.IsInfinity(turn))throw new InvalidOperationException("Invalid Kramax navigation output");
            HasDemand=true;TurnDemand=turn;DesiredCrossTrackVelocity=desired;
        }
        public static double CourseDemand(KramaxPort.CourseStatus status,double speed,double dt,KramaxPort.PID_Controller pid,out double desired){
            desired=double.NaN;
            if(double.IsNaN(status.dXt)||double.IsNaN(status.vXt)||double.IsNaN(status.vC))return double.NaN;
            if(speed<Slowest)return 0.0;
            // Asks dXt to shrink by a tenth per second, so dXt 200 asks for vXt -20. The target is
            // negated when vC is zero or negative.
            desired=-status.dXt/10.0;if(status.vC<=0.0)desired=-desired;
            // Capped at half the speed: -20 at speed 30 is relative -0.67 and becomes -15.
            double relative=desired/speed;if(relative<-0.5||relative>0.5)desired=relative<0?-0.5*speed:0.5*speed;
            pid.StepSeconds=dt;pid.SetPoint=desired;
            return -pid.ResponseD(status.vXt,true);
        }
    }
}
