// Stand-in for the external test-set pieces the driver reaches: the MPA (Agilent.ObtPhysics.Mpa,
// a simulated flat fixture) and the host's capability notice (Agilent.ObtPhysics.HWCapability).
using System;
using HADS.SigAcq;
using HADS.SigGen;

namespace Agilent.ObtPhysics.HWCapability
{
    /// <summary>
    /// Arguments of the host's capability-complete notice.
    /// </summary>
    public class CompleteEventArgs : EventArgs
    {
    }
}

namespace Agilent.ObtPhysics.Mpa
{
    /// <summary>
    /// The external MPA test fixture (switch box with preamps) that sits in front of the receiver
    /// input and after the source output.
    /// </summary>
    public interface IMpa
    {
        void UpdateRxTemperature();
        void GetRxPreampAutoRange(double frequency, double inputLevel, out MpaPreampLevel preampLevel);
        void GetRxRfFlatnessTable(double frequency, int rxInSwitch, MpaPreampLevel preampLevel,
            out double[] frequencies, out double[] gainOffsets);
        void SetupRx(int rxInSwitch, MpaPreampLevel preampLevel);
        void SetupRx(int[] rxInSwitches, MpaPreampLevel[] preampLevels);
        void UpdateTxTemperature();
        void GetTxCorrection(MpaTxUserSetting userSetting, ref MpaTxResult result);
        void SetupTx(MpaTxResult[] steps);
    }

    /// <summary>
    /// A simulated MPA with a flat response: no gain offset and no Tx correction. It keeps the
    /// receive and transmit setups it was given.
    /// </summary>
    public class SimulatedMpa : IMpa
    {
        public SimulatedMpa()
        {
            RxInSwitches = new int[0];
            RxPreampLevels = new MpaPreampLevel[0];
            TxSteps = new MpaTxResult[0];
        }

        /// <summary>Switch settings of the last receive setup, one per step.</summary>
        public int[] RxInSwitches { get; private set; }

        /// <summary>Preamp levels of the last receive setup, one per step.</summary>
        public MpaPreampLevel[] RxPreampLevels { get; private set; }

        /// <summary>Steps of the last transmit setup.</summary>
        public MpaTxResult[] TxSteps { get; private set; }

        public void UpdateRxTemperature()
        {
            // The simulated fixture keeps one temperature, so its tables never go stale.
        }

        public void UpdateTxTemperature()
        {
            // The simulated fixture keeps one temperature, so its tables never go stale.
        }

        /// <summary>
        /// The simulated fixture has a single preamp range: the one of the last receive setup.
        /// </summary>
        public void GetRxPreampAutoRange(double frequency, double inputLevel, out MpaPreampLevel preampLevel)
        {
            preampLevel = RxPreampLevels.Length > 0 ? RxPreampLevels[RxPreampLevels.Length - 1] : default(MpaPreampLevel);
        }

        public void GetRxRfFlatnessTable(double frequency, int rxInSwitch, MpaPreampLevel preampLevel,
            out double[] frequencies, out double[] gainOffsets)
        {
            frequencies = new double[] { frequency };
            gainOffsets = new double[] { 0.0 };
        }

        public void SetupRx(int rxInSwitch, MpaPreampLevel preampLevel)
        {
            SetupRx(new int[] { rxInSwitch }, new MpaPreampLevel[] { preampLevel });
        }

        public void SetupRx(int[] rxInSwitches, MpaPreampLevel[] preampLevels)
        {
            RxInSwitches = (int[])rxInSwitches.Clone();
            RxPreampLevels = (MpaPreampLevel[])preampLevels.Clone();
        }

        /// <summary>
        /// A flat fixture needs no correction: the result is left as the caller made it.
        /// </summary>
        public void GetTxCorrection(MpaTxUserSetting userSetting, ref MpaTxResult result)
        {
        }

        public void SetupTx(MpaTxResult[] steps)
        {
            TxSteps = (MpaTxResult[])steps.Clone();
        }
    }
}
