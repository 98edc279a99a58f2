using System;

namespace WaypointNavigator.KramaxPort {
    /// <summary>
    /// Gains are {Kp, Ki, Kd, OutMin, OutMax, integral lower clamp, integral upper clamp, scale,
    /// easing}. The error is input - SetPoint and the output is clamped to [OutMin, OutMax]. Set
    /// points apply at once, so easing is not used by this port.
    /// </summary>
    public class PID_Controller {
        double kp,ki,kd,integralMin,integralMax,scale;
        double integral,lastInput=double.NaN;
        public double SetPoint,OutMin,OutMax,StepSeconds=1.0;
        public bool skipDerivative;
        public PID_Controller(double[] gains){kp=gains[0];ki=gains[1];kd=gains[2];OutMin=gains[3];OutMax=gains[4];integralMin=gains[5];integralMax=gains[6];scale=gains[7];}
        /// <summary>
        /// Moves the set point and shifts the integral by the proportional change, so the output
        /// does not jump.
        /// </summary>
        public double BumplessSetPoint{get{return SetPoint;}set{if(ki!=0.0)integral+=kp*(value-SetPoint)/ki;SetPoint=value;}}
        public double ResponseD(double input,bool useIntegral){
            double error=input-SetPoint;
            if(useIntegral)integral=Math.Max(integralMin,Math.Min(integralMax,integral+error*StepSeconds));
            // The derivative is taken on the input, so set point changes don't kick the output.
            double derivative=skipDerivative||double.IsNaN(lastInput)?0.0:(input-lastInput)/StepSeconds;
            skipDerivative=false;lastInput=input;
            return Math.Max(OutMin,Math.Min(OutMax,scale*(kp*error+ki*integral+kd*derivative)));
        }
    }
}
