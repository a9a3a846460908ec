using Agilent.ObtPhysics.ModuleDriver.TRxModule.Source;
using System;
using System.Threading;

namespace Agilent.ObtPhysics.SigGen
{
	/// <summary>
	/// Event is SigGenMonitor class that monitors source events
	/// </summary>
	public class SigGenMonitor
	{
		private SourceModule m_source;
		private SourceEvents m_sourceEvents;
		private SigGenTrigger m_sigGenTrigger;
		private StatusReporter m_statusReporter;

		private volatile SourceState m_sourceState;
		internal SourceState SourceState
		{ get { return m_sourceState; } }

		private ManualResetEvent m_armedEvent = new ManualResetEvent(false);

		#region SigGenMonitorIntfc implementation

		public SigGenMonitor(SourceModule source, SigGenTrigger sigGenTrigger, IStatusReporter statusReporter)
		{
			m_source = source;
			m_sourceEvents = (SourceEvents)source.CoreEvents;
			m_sigGenTrigger = sigGenTrigger;
			m_statusReporter = (StatusReporter)statusReporter;

            // One handle per SourceEvent value; the enum values are used as indexes, so they must
            // stay within 0 to 7 and match this count.
            int nbOfEvt = (int)SourceEvent.Count;

            m_eventHandles = new EventWaitHandle[nbOfEvt];
            for (int i = 0; i < nbOfEvt; i++)
            {
                // Manual reset handles stay signalled until the monitor thread resets them, so a
                // signal set before the thread waits is not lost.
                m_eventHandles[i] = new ManualResetEvent(false);
            }
		}

		public void Init()
		{
			m_sourceState = SourceState.Idle;
			// Init must run before any Start or trigger call, since those wait for this thread to
			// pulse.
			this.m_thread = new Thread(new ThreadStart(this.MonitorEvents));
			this.m_thread.Priority = ThreadPriority.AboveNormal;
			this.m_thread.Name = "SigGenMonitor";
			this.m_thread.IsBackground = true;
			this.m_thread.Start();
		}

		public void Shutdown()
		{
			this.m_eventHandles[(int)SourceEvent.KillThread].Set();
			if (m_thread != null)
			{
                // The thread gets one second to see KillThread before it is aborted.
                if (!this.m_thread.Join(1000))
				{
					this.m_thread.Abort();
				}
				this.m_thread = null;
			}

			// Event handlers should be removed before SignalGenerator releases
			// the module so that the module can be closed/freed etc.

			DisableTriggerEvents();

			m_sigGenTrigger = null;
			m_sourceEvents = null;
			m_source = null;
		}


		/// <summary>
		/// Monitor Source Board events
		/// </summary>
		public void MonitorEvents()
		{
			bool waitForArmBeforeSendingSingalsOnTriggerLine = false;
			while (true)
			{
                // WaitAny returns the lowest signalled index, so lower numbered events win when
                // several are set at once.
                var index = WaitHandle.WaitAny(m_eventHandles);

				// Every case runs under the monitor lock, and callers blocked in Monitor.Wait are
				// released only by the pulse at the end.
				Monitor.Enter(this);

				var eventOccured = (SourceEvent)index;
				bool pulse = false;

				try
				{
				switch (eventOccured)
				{
					case SourceEvent.StartCS:

						m_sourceState = SourceState.InCSMode;
						// The ARM flag is cleared because a new control stream starts.
						waitForArmBeforeSendingSingalsOnTriggerLine = false; // We are about to start a new CS, so by default we don't care about waiting for ARM events
						pulse = true;
						// The iteration count is set by StartCS before it signals this event.
						m_source.RecordingControl.Start(m_numberofIterations, Int32.MaxValue, false); // This will generate the ARM event (which is not used in B2000, but matters for B2100 and 2500 CS timing)
						m_eventHandles[(int)SourceEvent.StartCS].Reset();
                        break;

					case SourceEvent.StopActivity:
                        pulse = true;
                        if (m_sourceState == SourceState.InCSMode)
                        {
                            m_source.RecordingControl.Abort();
                        }

                        m_sourceState = SourceState.Idle;
                        StatusReporter.Instance.SetSourceWaitingForTrigger(false);
                        StatusReporter.Instance.SetSourceInControlStream(false);
                        m_eventHandles[(int)SourceEvent.StopActivity].Reset();
                        break;

					case SourceEvent.KillThread:
						// The lock is released before returning so waiting callers are not left
						// holding a taken monitor.
						Monitor.Exit(this);
						return;

					case SourceEvent.SWTrigger:
                        pulse = true;
                        m_sigGenTrigger.SwTrigger();
                        m_eventHandles[(int)SourceEvent.SWTrigger].Reset();
                        break;

					case SourceEvent.TriggerStateChanged:
						// Reset before the status is read, so a change signalled during the read
						// is handled on the next pass.
						m_eventHandles[(int)SourceEvent.TriggerStateChanged].Reset();
						if (m_arbStatusEnabled || m_triggerStatusEnabled)
						{
							// Trigger output is configured once per StartNonCS, on the first
							// trigger change after it.
							if (!m_triggerOutSet)
							{
								m_sigGenTrigger.SetTriggerOut();
								m_triggerOutSet = true;
							}

							var triggerStatus = m_source.BBG.ReadStatus();
							// Bit 16 of the status gives waiting for trigger and bit 32 gives in
							// control stream, each reported only if enabled.
							bool isWaitingForTrigger = m_triggerStatusEnabled && ((triggerStatus & 16) != 0);
							StatusReporter.Instance.SetSourceWaitingForTrigger(isWaitingForTrigger);
							bool isInControlStream = m_arbStatusEnabled && ((triggerStatus & 32) != 0);
							StatusReporter.Instance.SetSourceInControlStream(isInControlStream);
						}

                        break;

					// The ARM event is not used in the B2000, but is in CS timing critical situations in the B2100 and B2500
					case SourceEvent.ArmEvent:
                        if (m_sourceState == SourceState.InCSMode)
                        {
                            waitForArmBeforeSendingSingalsOnTriggerLine = true;

                            StatusReporter.Instance.SetSourceInControlStream(true);
                            m_armedEvent.Set();
                        }
                        m_eventHandles[(int)SourceEvent.ArmEvent].Reset();
                        break;

					case SourceEvent.UserEvent2:
						// Reset before the register is read, as for a trigger state change.
						m_eventHandles[(int)SourceEvent.UserEvent2].Reset();
						if (m_sourceState == SourceState.InCSMode)
						{
							// User event 2 can stand in for a missing ARM event, setting the armed
							// state the first time it arrives.
							if (!waitForArmBeforeSendingSingalsOnTriggerLine)
							{
								waitForArmBeforeSendingSingalsOnTriggerLine = true;
								StatusReporter.Instance.SetSourceInControlStream(true);
								m_armedEvent.Set();
							}

							// User Event 2 is duplicating some Sig Gen Board traffic to be able to share a single Sig Gen with multiple receivers.

							var triggerStatus = m_source.BBG.ReadUserRegister(1);
							//Be aware that B2000 registers Bits w.r.t E1445d convention: msb to lsb 11111 ... 00, B2500: 00 ... 11111
							// The table in M9000A documentaion contains the Bit ordering for B2000, not the registers!

							bool csWaitingForTrigger = ((triggerStatus & 1) != 0);
							StatusReporter.Instance.SetSourceWaitingForTrigger(csWaitingForTrigger);

							// Bit 2 marks end of stream; the state becomes EndOfCS, which is not
							// Idle, so a new start fails until StopActivity runs.
							bool csEnded = ((triggerStatus & 2) != 0);
							if (csEnded)
							{
								m_sourceState = SourceState.EndOfCS;
								StatusReporter.Instance.SetSourceInControlStream(false);
							}
						}
                        break;
				}
				}
				catch (Exception e)
				{
					// A hardware call that throws ends only this event: its handle is reset so it is not
					// taken again, and a caller waiting for it (each such case sets pulse before its
					// hardware call) is woken and given the exception.
					m_eventHandles[index].Reset();
					if (pulse)
						m_eventException = e;
				}

				if (pulse)
                    Monitor.Pulse(this);
				Monitor.Exit(this);
			} // while
		}

        public HADS.SigGen.SigGenReturnCode StartNonCS(bool reportArbStatus)
        {
            HADS.SigGen.SigGenReturnCode result = HADS.SigGen.SigGenReturnCode.Success;

            Monitor.Enter(this);
            try
            {
                if (m_sourceState != SourceState.Idle)
                {
                    result = HADS.SigGen.SigGenReturnCode.Fail;
                }
                else
                {
                    m_sourceState = SourceState.InNonCSMode;

                    m_arbStatusEnabled = reportArbStatus;

                    // Normally we enable trigger on changed events, so we can report the wait-for-trigger status.
                    // 
                    // BUT if the loop count for a TC is set to infinity, then normal CS play mode is not available.
                    // Instead, the source must be put into "CF play mode".  In this case, we show the TC as being in CF play mode,
                    // and we don't enable trigger events (since no CSTREXE register stream - they are in scpi programming stream).

                    bool waitingInControlStreamForever = m_source.BBG.ReadUserRegister(2) == 2;

                    if (!waitingInControlStreamForever)
                    {
                        m_triggerOutSet = false;
                        m_triggerStatusEnabled = true;
                        EnableTriggerEvents();
                    }
                    else
                    {
                        DisableTriggerEvents();
                    }
                }
            }
            catch (Exception e)
            {
                result = HADS.SigGen.SigGenReturnCode.Fail;
                throw new Exception("StartNonCS", e);
            }
            finally
            {
                Monitor.Exit(this);
            }

            return result;
        }

		/// <summary>
		/// Start to play CS
		/// </summary>
		public HADS.SigGen.SigGenReturnCode StartCS(Agilent.Physics.AbortHandler abortHandler, int repeatCount)
		{
			HADS.SigGen.SigGenReturnCode result = HADS.SigGen.SigGenReturnCode.Success;

			Monitor.Enter(this);
			try
			{

				if (m_sourceState != SourceState.Idle)
				{
					result = HADS.SigGen.SigGenReturnCode.Fail;
				}
				else
				{
					m_armedEvent.Reset();
					// The thread is asked for one more iteration than the repeat count, so 0
					// repeats plays once.
					m_numberofIterations = repeatCount + 1;
					// A stale user event 2 is cleared before the handler is attached so it is not
					// taken as this stream's event.
					m_source.BBG.CoreEvents.ClearEvent(SourceEventBits.User2);
					m_sourceEvents.UserEvent2 += new EventHandler(HandleUserEvent2);
					m_sourceEvents.Arm += new EventHandler(HandleArmEvent);
					m_eventHandles[(int)SourceEvent.StartCS].Set();
					// Blocks until the monitor thread has started recording and pulsed.
					Monitor.Wait(this);
					ThrowEventException();
				}
				
			}
			catch (Exception e)
			{
				result = HADS.SigGen.SigGenReturnCode.Fail;
				throw new Exception("StartCS", e);
			}
			finally
			{
				Monitor.Exit(this);
			}

			if (result == HADS.SigGen.SigGenReturnCode.Success)
			{
				AutoResetEvent abortEvent = null;
				try
				{
					bool alreadyAbortedFlag = false;
					abortEvent = abortHandler.getAbortEvent(ref alreadyAbortedFlag);
					if (!alreadyAbortedFlag)
					{
						// After the lock is released, waits for either abort or arming; abort is
						// index 0 so it wins a tie.
						EventWaitHandle[] whenToUnblock = new EventWaitHandle[2] { abortEvent, m_armedEvent };
						if (WaitHandle.WaitAny(whenToUnblock) == 0)
						{
							// signal waiting thread
							result = HADS.SigGen.SigGenReturnCode.Aborted;
						}
					}
					else
					{
						// already aborted, signal waiting thread
						result = HADS.SigGen.SigGenReturnCode.Aborted;
					}
				}
				finally
				{
					if (abortEvent != null)
					{
						abortHandler.releaseAbortEvent();
					}
				}
			}
			
			return result;
		}

		/// <summary>
		/// Stop play CS
		/// </summary>
		public void StopActivity()
		{
			Monitor.Enter(this);
			try
			{
				// Handlers are removed before the stop signal so no new arm or user events are
				// queued during the stop.
				m_sourceEvents.UserEvent2 -= new EventHandler(HandleUserEvent2);
				m_sourceEvents.Arm -= new EventHandler(HandleArmEvent);
				DisableTriggerEvents();
				m_eventHandles[(int)SourceEvent.StopActivity].Set();
				// Waits for the monitor thread to finish the stop and pulse; callers must not hold
				// the lock while Init has not started the thread.
				Monitor.Wait(this);
				ThrowEventException();
			}
			catch (Exception e)
			{
				throw new Exception("StopActivity", e);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

        /// <summary>
        /// Rethrows, once, what the monitor thread caught while handling the event the caller
        /// waited for.
        /// </summary>
        private void ThrowEventException()
        {
            Exception e = m_eventException;
            m_eventException = null;
            if (e != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
            }
        }

        private void HandleUserEvent2(object sender, EventArgs arg)
        {
            m_eventHandles[(int)SourceEvent.UserEvent2].Set();
        }

        private void HandleArmEvent(object sender, EventArgs arg)
        {
            m_eventHandles[(int)SourceEvent.ArmEvent].Set();
        }

        #endregion

        /// <summary>
        /// Idempotent under the lock, so handlers are never attached twice.
        /// </summary>
        private void EnableTriggerEvents()
        {
            Monitor.Enter(this);
            if (m_triggerEventsEnabled == false)
            {
                m_triggerEventsEnabled = true;
                m_sourceEvents.Trig += new EventHandler(this.HandleSourceEventsTrigRun);
                m_sourceEvents.Run += new EventHandler(this.HandleSourceEventsTrigRun);
            }
            Monitor.Exit(this);
        }

        private void HandleSourceEventsTrigRun(object sender, EventArgs arg)
        {
            m_eventHandles[(int)SourceEvent.TriggerStateChanged].Set();
        }

        private void DisableTriggerEvents()
        {
            Monitor.Enter(this);
            if (m_triggerEventsEnabled == true)
            {
                m_triggerEventsEnabled = false;
                m_sourceEvents.Trig -= new EventHandler(this.HandleSourceEventsTrigRun);
                m_sourceEvents.Run -= new EventHandler(this.HandleSourceEventsTrigRun);

                // Clearing the waiting flag prevents a stale "waiting for trigger" status after
                // events stop.
                StatusReporter.Instance.SetSourceWaitingForTrigger(false);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Force a check if the source in trigger status has changed
        /// </summary>
        public void CheckTriggerStatus()
        {
            // Sets the handle without waiting; the status is re-read on the monitor thread.
            m_eventHandles[(int)SourceEvent.TriggerStateChanged].Set();
        }

		public void SwTrigger()
		{
			Monitor.Enter(this);
			try
			{				
				m_eventHandles[(int)SourceEvent.SWTrigger].Set();
				Monitor.Wait(this);
				ThrowEventException();
			}
			catch (Exception e)
			{
				throw new Exception("SwTrigger", e);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		#region Private members        

		private Thread m_thread;
        private EventWaitHandle[] m_eventHandles;

        private bool m_triggerEventsEnabled;

		private bool m_arbStatusEnabled;
		private bool m_triggerStatusEnabled;
		private bool m_triggerOutSet;

		private int m_numberofIterations;

		// Set by the monitor thread when a hardware call fails on an event a caller waits for.
		private Exception m_eventException;

		#endregion
	}
}
