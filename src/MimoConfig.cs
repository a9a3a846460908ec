/*
 * Plain MIMO settings holder with defaults: mode off, one chassis, and fixed source and receiver
 * latencies.
 */
using System;

namespace Agilent.ObtPhysics
{
    public class MimoConfig
    {
        public bool MIMOModeFlag = false;
        public Int32 MIMOChassisNumber = 1;
        public double MultipleChassisSourceLatency = 0.66e-6;
        public double MultipleChassisReceiverLatency = 0.54e-6;
    }
}
