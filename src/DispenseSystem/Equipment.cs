/*
 * Wraps controller I/O signals and controller-wide dispense state in objects that keep a cached
 * value and raise plain change events. Each signal class looks up its signal by physical name, or
 * by default name when the physical name is empty, and reads the current value. Later it copies
 * controller changes into the cache before raising its own event, and its writes go to the
 * controller first and then to the cache. GlobalState does the same for operating mode, RAPID
 * execution status and three RAPID variables of one task. GuiConfig_Equipment reads one
 * equipment's display settings from the controller configuration. Call UnSubscribe on a signal
 * before Dispose, since Dispose drops the handle.
 */
using ABB.Robotics;
using ABB.Robotics.Controllers;
using ABB.Robotics.Controllers.RapidDomain;
using ABB.Robotics.Controllers.IOSystemDomain;
using ABB.Robotics.Diagnostics;
using Microsoft.Win32;
using ABB.Robotics.Controllers.ConfigurationDomain;

using System;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ABB.Robotics.Processes.Dispense
{
	/// <summary>
	/// Analog variant: besides the value it keeps the signal's minimum and maximum, read once at
	/// construction.
	/// </summary>
	public class FlowSignal : EquipmentSignal
	{
		// Private state
        private AnalogSignal _analog = null;

		// Protected state
		protected float _curMinVal;
		protected float _curMaxVal;
        /// <summary>
        /// The range is copied only in the constructor, stays 0 when the signal was not found, and
        /// is not refreshed by UpdateValue.
        /// </summary>
        public float MinValue 
        {
            get { return _curMinVal; }
        }
        public float MaxValue
        {
            get { return _curMaxVal; }
        }

        // Private events
		private EventHandler myEvent;

		// Public events
		public event EventHandler FlowSignalChanged
		{
			add
			{
				// Combine with a null list returns value itself, so the first subscriber starts
				// the list; Remove of the last handler yields null, which the change handler
				// checks before raising.
				myEvent = (System.EventHandler) System.Delegate.Combine(myEvent, value);
			}
			remove
			{
				myEvent = (System.EventHandler) System.Delegate.Remove(myEvent, value);
			}
		}
			

		// Constructor
		//
		public FlowSignal(string dName, string pName,int no, IOSystem io) : base(dName, pName, no, io)
		{
			try
            {
                // An empty physical name means the signal is not remapped, so the default name is
                // looked up instead; a null pName throws NullReferenceException here.
                if (pName.Equals(string.Empty))
                {
                    // The cast assumes an analog signal; a digital signal under this name throws
                    // InvalidCastException out of the constructor.
                    _analog = (AnalogSignal)_ioSystem.GetSignal(dName);
                }
                else
                {
                    _analog = (AnalogSignal)_ioSystem.GetSignal(pName);
                }

                // When the lookup gives null the object is still built with _analog null, value
                // and range stay at their defaults, and the later calls that dereference _analog
                // fail.
                if (_analog != null) // Signal exist in I/O system, update signal values
				{
					// Seeding the cache here makes the value readable before any subscription.
					_curVal = _analog.Value;
					
					_curMinVal = _analog.MinValue;
					_curMaxVal = _analog.MaxValue;
				}
				else // Warn user
				{
					Trace.WriteLine(string.Format("Signal {0} does not exist in the I/O system and could not be updated.", this._physicalName));
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}




		// Updated the signal value from I/O system
		//
		public override void UpdateValue()
		{
			try
			{
				// With _analog null (signal missing, or already disposed) the
				// NullReferenceException is wrapped with both names so the message shows which
				// mapping failed.
				_curVal = _analog.Value;
			}
			catch(System.NullReferenceException e)
			{
				throw new Exception(String.Format("Update FlowSignal failed, signal could not be found. \nPhysical name: {0} \nDefault name: {1} \nMessage: {2}",this.RealName, this.DefaultName, e.Message),e);
			}
			catch(Exception e)
			{
				throw e;
			}			
		}


		// Subscribe to signal change events
		//
		public override void Subscribe()
		{
			try
			{
				// There is no subscribed flag here, unlike StatusSignal: every call attaches one
				// more handler, so each Subscribe should be matched by one UnSubscribe.
				_analog.Changed += new SignalChangedEventHandler(_flowSignal_Changed);
			}
			catch(System.NullReferenceException e)
			{
				throw new Exception(String.Format("Subscribe FlowSignal failed, signal could not be found. \nPhysical name: {0} \nDefault name: {1} \nMessage: {2}",this.RealName, this.DefaultName, e.Message),e);
			}
			catch(Exception e)
			{
				throw e;
			}	
		}


		// UnSubscribe to signal change events
		//
		public override void UnSubscribe()
		{
			try
			{
				// Removing a handler that was never attached does nothing; a null _analog throws
				// NullReferenceException without the name-carrying wrapper.
				_analog.Changed -= new SignalChangedEventHandler(_flowSignal_Changed);
			}
			catch(Exception e)
			{
				throw e;
			}	
		}

		// Update the physical signal
		//
		public override void WriteToController(float newValue)
		{
			try
			{
				// The controller write comes first, so if it throws, the cached value keeps its
				// previous state.
				_analog.Value = newValue;
				_curVal = newValue;
			}
			catch(Exception e)
			{
				throw e;
			}			
		}
		

		// Dispose
		//
		public override void Dispose()
		{
			try
			{
				// Dispose does not detach the change handler, and afterwards _analog is null so
				// UnSubscribe would throw; call UnSubscribe first. A second Dispose is a no-op.
				if(_analog != null)
				{
					_analog.Dispose();
					_analog = null;
				}
			}
			catch(Exception e)
			{
				throw e;
			}			
		}


		//
		//*[EVENTHANDLERS]
		// 
		private void _flowSignal_Changed(object sender, SignalChangedEventArgs e)
		{
			try
			{			
				// The cache is updated before listeners run, so handlers of FlowSignalChanged read
				// the new value from this object; the event args carry nothing.
				_curVal = e.NewSignalState.Value;				

				// Fire events
				if(myEvent != null)
				{
					myEvent(this, System.EventArgs.Empty);
				}
			}
			catch(Exception e2)
			{
				throw e2;
			}
		}
	}







	/// <summary>
	/// Digital variant with no range; a float written to it becomes a set or a reset of the signal.
	/// </summary>
	public class GunSignal : EquipmentSignal, IDisposable
	{
		// Private state
        private DigitalSignal _digital = null;
		
		
		// Private events
		private EventHandler myEvent;

		// Public events
		public event EventHandler GunSignalChanged
		{
			add
			{
				myEvent = (System.EventHandler) System.Delegate.Combine(myEvent, value);
			}
			remove
			{
				myEvent = (System.EventHandler) System.Delegate.Remove(myEvent, value);
			}
		}


		// Constructor
		//
		public GunSignal(string dName, string pName, int no, IOSystem io) :base(dName, pName, no, io)
		{
			try
			{
                if (pName.Equals(string.Empty))
                {
                    // Same name resolution as FlowSignal; a signal under this name that is not
                    // digital throws InvalidCastException here.
                    _digital = (DigitalSignal)_ioSystem.GetSignal(dName);
                }
                else
                {
                    _digital = (DigitalSignal)_ioSystem.GetSignal(pName);
                }

				if(_digital != null) // Signal exist in I/O system, update signal values
				{
					_curVal = _digital.Value;
				}
				else // Warn user
				{
                    Trace.WriteLine(string.Format("Signal {0} does not exist in the I/O system and could not be updated.", this._physicalName));
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}


		// Update the signal value from I/O system
		//
		public override void UpdateValue()
		{
			try
			{
				_curVal = _digital.Value;
			}
			catch(System.NullReferenceException e)
			{
				throw new Exception(String.Format("Update GunSignal failed, signal could not be found. \nPhysical name: {0} \nDefault name: {1} \nMessage: {2}",this.RealName, this.DefaultName, e.Message),e);
			}
			catch(Exception e)
			{
				throw e;
			}	
		}

		// Subscribe to signal change events
		//
		public override void Subscribe()
		{
			try
			{
				// No guard flag: every call adds one more handler, so pair each Subscribe with one
				// UnSubscribe.
				_digital.Changed += new SignalChangedEventHandler(_gunSignal_Changed);
			}
			catch(System.NullReferenceException e)
			{
				throw new Exception(String.Format("Subscribe GunSignal failed, signal could not be found. \nPhysical name: {0} \nDefault name: {1} \nMessage: {2}",this.RealName, this.DefaultName, e.Message),e);
			}
			catch(Exception e)
			{
				throw e;
			}			
		}


		// UnSubscribe to signal change events
		//
		public override void UnSubscribe()
		{
			try
			{
				_digital.Changed -= new SignalChangedEventHandler(_gunSignal_Changed);
			}
			catch(Exception e)
			{
				throw e;
			}			
		}


		// Update the physical signal
		//
		public override void WriteToController(float newValue)
		{
			try
			{
				// Only an exact zero resets the signal; every other value sets it, so 0 gives
				// reset while 1, 0.5 or -1 give set. The cache then stores newValue as passed, so
				// writing 2 leaves 2 cached until UpdateValue or a change event brings in the
				// controller's value.
				if(newValue == 0)
				{
					_digital.Reset();
				}
				else
				{
					_digital.Set();					
				}
				_curVal = newValue;
			}
			catch(Exception e)
			{
				throw e;
			}			
		}
		

		// Dispose 
		//
		public override void Dispose()
		{
			try
			{
				if(_digital != null)
				{
					// After this, _digital is null, so UpdateValue and Subscribe raise the wrapped
					// not-found exception and UnSubscribe throws NullReferenceException.
					_digital.Dispose();
					_digital = null;
				}
			}
			catch(Exception e)
			{
				throw e;
			}			
		}

		//
		//*[EVENTHANDLERS]
		// 
		private void _gunSignal_Changed(object sender, SignalChangedEventArgs e)
		{			
			try
			{
				// Cache first, then the event, so GunSignalChanged listeners see the new value on
				// this object.
				_curVal = e.NewSignalState.Value;

				// Fire events
				if(myEvent != null)
				{
					myEvent(this, System.EventArgs.Empty);
				}
			}
			catch(Exception e2)
			{
				throw e2;
			}
		}	
	}

	
	



	/// <summary>
	/// Digital variant whose subscription is guarded by the isSubscribed flag of the base class, so
	/// repeated Subscribe calls attach a single handler.
	/// </summary>
	public class StatusSignal : EquipmentSignal, IDisposable
	{
		// Private state
        private DigitalSignal _digital = null;
		

		// Private events
		private EventHandler myEvent;

		// Public events
		public event EventHandler StatusSignalChanged
		{
			add
			{
				myEvent = (System.EventHandler) System.Delegate.Combine(myEvent, value);
			}
			remove
			{
				myEvent = (System.EventHandler) System.Delegate.Remove(myEvent, value);
			}
		}

	

		// Constructor
		//
		public StatusSignal(string dName, string pName, int no, IOSystem io) :base(dName, pName, no, io)
		{
			try
			{
                if (pName.Equals(string.Empty))
                {
                    _digital = (DigitalSignal)_ioSystem.GetSignal(dName);
                }
                else
                {
                    _digital = (DigitalSignal)_ioSystem.GetSignal(pName);
                }
				if(_digital != null) // Signal exist in I/O system, update signal values
				{
					_curVal = _digital.Value;
				}
				else // Warn user
				{
                    Trace.WriteLine(string.Format("Signal {0} does not exist in the I/O system and could not be updated.", this._physicalName));
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}
		

		// Updated the signal value from I/O system
		//
		public override void UpdateValue()
		{
			try
			{
				_curVal = _digital.Value;
			}
			catch(System.NullReferenceException e)
			{
				throw new Exception(String.Format("Update StatusSignal failed, signal could not be found. \nPhysical name: {0} \nDefault name: {1} \nMessage: {2}",this.RealName, this.DefaultName, e.Message),e);
			}
			catch(Exception e)
			{
				throw e;
			}	
		}

		// Subscribe to signal change events
		//
		public override void Subscribe()
		{
			try
			{
				// If _digital is null the throw happens before the flag is set, so the flag stays
				// false and a later call tries again.
				if(!this.isSubscribed)
				{
					_digital.Changed += new SignalChangedEventHandler(_statusSignal_Changed);
					isSubscribed = true;
				}
			}
			catch(System.NullReferenceException e)
			{
				throw new Exception(String.Format("Subscribe StatusSignal failed, signal could not be found. \nPhysical name: {0} \nDefault name: {1} \nMessage: {2}",this.RealName, this.DefaultName, e.Message),e);
			}
			catch(Exception e)
			{
				throw e;
			}				
		}


		// UnSubscribe to signal change events
		//
		public override void UnSubscribe()
		{
			try
			{				
				// A null _digital throws before the flag is cleared; otherwise the flag is cleared
				// even when no handler was attached.
				_digital.Changed -= new SignalChangedEventHandler(_statusSignal_Changed);
				isSubscribed = false;
			}
			catch(Exception e)
			{
				throw e;
			}			
		}


		// Update the physical signal
		//
		public override void WriteToController(float newValue)
		{
			try
			{
				// Same mapping as GunSignal: exactly 0 resets, any other value sets, and the raw
				// float is cached.
				if(newValue == 0)
				{
					_digital.Reset();
				}
				else
				{
					_digital.Set();
				}
				_curVal = newValue;
			}
			catch(Exception e)
			{
				throw e;
			}
		}


		// Dispose
		//
		public override void Dispose()
		{
			try
			{
				if(_digital != null)
				{
					// Dispose leaves isSubscribed untouched, so if it was true, a later Subscribe
					// skips the attach and does not throw despite the null handle.
					_digital.Dispose();
					_digital=null;
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}


		//
		//*[EVENTHANDLERS]
		// 
		private void _statusSignal_Changed(object sender, SignalChangedEventArgs e)
		{
			try
			{
				// The cache is updated before StatusSignalChanged is raised with empty args.
				_curVal = e.NewSignalState.Value;

				// Fire events
				if(myEvent != null)
				{
					myEvent(this, System.EventArgs.Empty);
				}
			}
			catch(Exception e2)
			{
				throw e2;
			}
		}
	}



	/// <summary>
	/// Digital variant that behaves like GunSignal and raises ActiveSignalChanged.
	/// </summary>
	public class ActiveSignal : EquipmentSignal, IDisposable
	{
		// Private state
        private DigitalSignal _digital = null;

		// Private events
		private EventHandler myEvent;

		// Public events
		public event EventHandler ActiveSignalChanged
		{
			add
			{
				myEvent = (System.EventHandler) System.Delegate.Combine(myEvent, value);
			}
			remove
			{
				myEvent = (System.EventHandler) System.Delegate.Remove(myEvent, value);
			}
		}

		// Constructor
		//
		public ActiveSignal(string dName, string pName, int no, IOSystem io) :base(dName, pName, no, io)
		{
			try
			{
                if (pName.Equals(string.Empty))
                {
                    _digital = (DigitalSignal)_ioSystem.GetSignal(dName);
                }
                else
                {
                    _digital = (DigitalSignal)_ioSystem.GetSignal(pName);
                }
				if(_digital != null) // Signal exist in I/O system, update signal values
				{
					_curVal = _digital.Value;
				}
				else // Warn user
				{
                    Trace.WriteLine(string.Format("Signal {0} does not exist in the I/O system and could not be updated.", this._physicalName));
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}



		// Updated the signal value from I/O system
		//
		public override void UpdateValue()
		{
			try
			{
				_curVal = _digital.Value;
			}
			catch(System.NullReferenceException e)
			{
				throw new Exception(String.Format("Update ActiveSignal failed, signal could not be found. \nPhysical name: {0} \nDefault name: {1} \nMessage: {2}",this.RealName, this.DefaultName, e.Message),e);
			}
			catch(Exception e)
			{
				throw e;
			}	
		}

		// Subscribe to signal change events
		//
		public override void Subscribe()
		{
			try
			{
				// No guard flag: every call attaches one more handler.
				_digital.Changed += new SignalChangedEventHandler(_activeSignal_Changed);
			}
			catch(System.NullReferenceException e)
			{
				throw new Exception(String.Format("Subscribe ActiveSignal failed, signal could not be found. \nPhysical name: {0} \nDefault name: {1} \nMessage: {2}",this.RealName, this.DefaultName, e.Message),e);
			}
			catch(Exception e)
			{
				throw e;
			}				
		}


		// UnSubscribe to signal change events
		//
		public override void UnSubscribe()
		{
			try
			{				
				_digital.Changed -= new SignalChangedEventHandler(_activeSignal_Changed);
			}
			catch(Exception e)
			{
				throw e;
			}			
		}


		// Update the physical signal
		//
		public override void WriteToController(float newValue)
		{
			try
			{
				// Exactly 0 resets the signal and any other value sets it; the cache keeps the
				// float as given.
				if(newValue == 0)
				{
					_digital.Reset();
				}
				else
				{
					_digital.Set();
				}
				_curVal = newValue;
			}
			catch(Exception e)
			{
				throw e;
			}			
		}


		// Dispose
		//
		public override void Dispose()
		{
			try
			{
				if(_digital != null)
				{
					// Call UnSubscribe before this, since the handle is nulled here.
					_digital.Dispose();
					_digital = null;
				}				
			}
			catch(Exception e)
			{
				throw e;
			}			
		}


		//
		//*[EVENTHANDLERS]
		// 
		private void _activeSignal_Changed(object sender, SignalChangedEventArgs e)
		{
			try
			{
				// The cache is updated first, then ActiveSignalChanged is raised with empty args.
				_curVal = e.NewSignalState.Value;

				// Fire events
				if(myEvent != null)
				{
					myEvent(this, System.EventArgs.Empty);
				}
			}
			catch(Exception e2)
			{
				throw e2;
			}
		}
	}
	








	/// <summary>
	/// Mirrors controller operating mode, RAPID execution status and the task variables dp_dry,
	/// dp_fl1_corr and dp_fl2_corr in fields, and raises one event per kind of change.
	/// </summary>
	public class GlobalState : IDisposable
	{
		// Private state
        private CtrlOperatingMode _operatingMode;
		private Controller _controller;
		private Rapid _rapid;
		/// <summary>
		/// True only while the RAPID execution status is Running.
		/// </summary>
		private bool _isExecuting;
		/// <summary>
		/// Tracks only the two correction handlers and the extra dry handler attached by
		/// SubscribeToCtrlEvents, not the dry handler attached in the constructor.
		/// </summary>
		private bool _isSubscribing;
		/// <summary>
		/// Handles looked up once in InitGlobalData for the task given at construction; they feed
		/// the change handlers and UpdateGlobalData.
		/// </summary>
		private RapidData _rdIsDry = null;
		private RapidData _rdCorrF1 = null;
		private RapidData _rdCorrF2 = null;
		private string _task;
		private bool _isDry;
		private int _globalFl1Corr;
		private int _globalFl2Corr;


		

		// Private events
		private EventHandler _operatingModeChanged;
		private EventHandler _executionStatusChanged;
		private EventHandler _simulatedChanged;
		private EventHandler _corr1Changed;
		private EventHandler _corr2Changed;

		//Public events
		public event EventHandler OperatingModeChanged
		{
			add
			{
				_operatingModeChanged = (System.EventHandler) System.Delegate.Combine(_operatingModeChanged, value);
			}
			remove
			{
				_operatingModeChanged = (System.EventHandler) System.Delegate.Remove(_operatingModeChanged, value);
			}
		}
        public event EventHandler ExecutionStatusChanged
		{
			add
			{
				_executionStatusChanged = (System.EventHandler) System.Delegate.Combine(_executionStatusChanged, value);
			}
			remove
			{
				_executionStatusChanged = (System.EventHandler) System.Delegate.Remove(_executionStatusChanged, value);
			}
		}
		public event EventHandler SimulatedChanged
		{
			add
			{
				_simulatedChanged = (System.EventHandler) System.Delegate.Combine(_simulatedChanged, value);
			}
			remove
			{
				_simulatedChanged = (System.EventHandler) System.Delegate.Remove(_simulatedChanged, value);
			}
		}
		public event EventHandler Corr1Changed
		{
			add
			{
				_corr1Changed = (System.EventHandler) System.Delegate.Combine(_corr1Changed, value);
			}
			remove
			{
				_corr1Changed = (System.EventHandler) System.Delegate.Remove(_corr1Changed, value);
			}
		}
		public event EventHandler Corr2Changed
		{
			add
			{
				_corr2Changed = (System.EventHandler) System.Delegate.Combine(_corr2Changed, value);
			}
			remove
			{
				_corr2Changed = (System.EventHandler) System.Delegate.Remove(_corr2Changed, value);
			}
		}

		//Constructor
		//
		public GlobalState(Controller controller,string dTask)
		{
			try
			{
				_controller = controller;
				_task = dTask; 

				// Auto maps to Auto and both manual modes map to Manual; any other mode leaves
				// _operatingMode at its enum default.
				ControllerOperatingMode om = _controller.OperatingMode;
				if(om == ControllerOperatingMode.Auto)
				{
					_operatingMode = CtrlOperatingMode.Auto;
				}
				else if(om == ControllerOperatingMode.ManualReduced || om == ControllerOperatingMode.ManualFullSpeed)
				{
					_operatingMode = CtrlOperatingMode.Manual;
				}
			
				_rapid = _controller.Rapid;

				// Only Running counts as executing; every other status sets false.
				ABB.Robotics.Controllers.RapidDomain.ExecutionStatus es = _rapid.ExecutionStatus;
				if(es == ABB.Robotics.Controllers.RapidDomain.ExecutionStatus.Running)
				{
					_isExecuting = true;
				}
				else
				{
					_isExecuting = false;
				}

				_controller.OperatingModeChanged += new OperatingModeChangedEventHandler(_onOperatingModeChanged);
				_rapid.ExecutionStatusChanged += new ABB.Robotics.Controllers.RapidDomain.ExecutionStatusChangedEventHandler(_onExecutionStatusChanged);

				// InitGlobalData must come first because _rdIsDry is null until it runs. The dry
				// handler attached here is outside the _isSubscribing flag, so dp_dry is tracked
				// from construction on.
				InitGlobalData();
				_rdIsDry.ValueChanged += new DataValueChangedEventHandler(_onIsDry_ValueChanged);
			}
			catch(Exception e)
			{
				throw e;
			}
		}



		//
		//*****[PROPERTIES]
		// 
		public string SelectedTask 
		{
			get 
			{
				return _task;
			}
			// Changing the task affects only the IsDry and correction setters, which look data up
			// by _task on each write; the handles cached at construction still refer to the
			// original task.
			internal set 
			{
				_task = value;
			}
		}

		public CtrlOperatingMode OperatingMode 
		{
			get 
			{
				return _operatingMode;
			}
		}

		public bool IsExecuting 
		{
			get 
			{
				return _isExecuting;
			}
		}

		public bool IsDry 
		{
			get 
			{
				return _isDry;
			}
            set 
			{
				try
				{	
                    // A fresh handle is fetched for each write instead of reusing _rdIsDry, and it
                    // is disposed right after the write.
                    RapidData isDryData = SymbolSearch.FindRapidData(_task, "bool", "dp_dry");
                    // The current value object is filled from the text of value and assigned back.
                    // The cache changes only after the write, so a failed write leaves IsDry
                    // unchanged.
                    IRapidData isDryRapidData = isDryData.Value;
                    isDryRapidData.FillFromString(value.ToString());
                    isDryData.Value=isDryRapidData;
                    isDryData.Dispose();

					_isDry=value;
				}
				catch(Exception e)
				{
					throw e;
				}
			}
		}

		public int GlobalFl1Corr 
		{
			get 
			{
				return _globalFl1Corr;
			}
			set 
			{
				try
				{	
                    // The int is written as decimal text, e.g. 5 becomes "5", using the same read,
                    // fill, write and dispose steps as IsDry.
                    RapidData corrData = SymbolSearch.FindRapidData(_task, "num", "dp_fl1_corr");
                    IRapidData rdCorr = corrData.Value;
                    rdCorr.FillFromString(value.ToString());
                    corrData.Value = rdCorr;
                    corrData.Dispose();

					_globalFl1Corr = value;
				}
				catch(Exception e)
				{
					throw e;
				}
			}
		}

		public int GlobalFl2Corr 
		{
			get 
			{
				return _globalFl2Corr;
			}
			set 
			{
				try
				{	
                    // Changes made on the controller side come back into _globalFl2Corr only
                    // through _onCorrF2_ValueChanged, which is attached by SubscribeToCtrlEvents.
                    RapidData corrData = SymbolSearch.FindRapidData(_task, "num", "dp_fl2_corr");
                    IRapidData rdCorr = corrData.Value;
                    rdCorr.FillFromString(value.ToString());
                    corrData.Value = rdCorr;
                    corrData.Dispose();

					_globalFl2Corr = value;
				}
				catch(Exception e)
				{
					throw e;
				}
			}
		}

	

		//
		//*****[EVENTHANDLERS]
		// 
		private void _onOperatingModeChanged(object sender,OperatingModeChangedEventArgs e)
		{
			try
			{
				// Same mapping as the constructor; for a mode other than Auto or the two manual
				// modes the previous value stays, but the event is still raised.
				ControllerOperatingMode om = e.NewOperatingMode;

				if(om == ControllerOperatingMode.Auto)
				{
					_operatingMode = CtrlOperatingMode.Auto;
				}
				else if(om == ControllerOperatingMode.ManualReduced || om == ControllerOperatingMode.ManualFullSpeed)
				{
					_operatingMode = CtrlOperatingMode.Manual;
				}

				// Fire event
				if(_operatingModeChanged != null)
				{
					_operatingModeChanged(this, System.EventArgs.Empty);
				}
			}
			catch(Exception e2)
			{
				throw e2;
			}
		}

		private void _onExecutionStatusChanged(object sender,ABB.Robotics.Controllers.RapidDomain.ExecutionStatusChangedEventArgs e)
		{
			try
			{
				// Each status change raises the event; only Running sets the flag, and every other
				// status, such as Stopped, clears it.
				if(e.NewStatus == ABB.Robotics.Controllers.RapidDomain.ExecutionStatus.Running)
				{
					_isExecuting = true;
				}
				else
				{
					_isExecuting = false;
				}
				// Fire event
				if(_executionStatusChanged != null)
				{
					_executionStatusChanged(this, System.EventArgs.Empty);
				}
			}
			catch(Exception e2)
			{
				throw e2;
			}
		}

		private void _onIsDry_ValueChanged(object sender,DataValueChangedEventArgs e)
		{
			try
			{
                // The value is read from the held handle, not from the event args.
                // Convert.ToBoolean accepts "TRUE" or "false" in any letter case, and other text
                // throws FormatException. This handler raises SimulatedChanged.
                _isDry = Convert.ToBoolean(_rdIsDry.Value.ToString());					

				// Fire event
				if(_simulatedChanged != null)
				{
					_simulatedChanged(this, System.EventArgs.Empty);
				}
			}
			catch(Exception e2)
			{
				throw e2;
			}
		}
		private void _onCorrF1_ValueChanged(object sender,DataValueChangedEventArgs e)
		{
			try
			{
                // Convert.ToInt32 parses whole numbers only: "3" gives 3, while "2.5" throws
                // FormatException, which is rethrown from this handler.
                _globalFl1Corr = Convert.ToInt32(_rdCorrF1.Value.ToString());					

				// Fire event
				if(_corr1Changed != null)
				{
					_corr1Changed(this, System.EventArgs.Empty);
				}
			}
			catch(Exception e2)
			{
				throw e2;
			}
		}
		private void _onCorrF2_ValueChanged(object sender,DataValueChangedEventArgs e)
		{
			try
			{
                // Same parsing as the first correction; this handler raises Corr2Changed.
                _globalFl2Corr = Convert.ToInt32(_rdCorrF2.Value.ToString());					

				// Fire event
				if(_corr2Changed != null)
				{
					_corr2Changed(this, System.EventArgs.Empty);
				}
			}
			catch(Exception e2)
			{
				throw e2;
			}
		}


		//
		//*****[GLOBAL DATA]
		// 
		private void InitGlobalData()
		{
			try
			{
                // All three handles stay open until Dispose; the type and name strings select the
                // task's variables.
                _rdIsDry = SymbolSearch.FindRapidData(_task, "bool", "dp_dry");			
                _rdCorrF1 = SymbolSearch.FindRapidData(_task, "num", "dp_fl1_corr");			
                _rdCorrF2 = SymbolSearch.FindRapidData(_task, "num", "dp_fl2_corr");			
			}
			catch(Exception e)
			{
				throw e;
			}
		}
		/// <summary>
		/// Refreshes all three cached values from the held handles without raising any event, using
		/// the same parsing rules as the change handlers; after Dispose the handles are null and
		/// this throws NullReferenceException.
		/// </summary>
		public void UpdateGlobalData()
		{
			try
			{
                _isDry = Convert.ToBoolean(_rdIsDry.Value.ToString());					
                _globalFl1Corr = Convert.ToInt32(_rdCorrF1.Value.ToString());					
                _globalFl2Corr = Convert.ToInt32(_rdCorrF2.Value.ToString());					
			}
			catch(Exception e)
			{
				throw e;
			}
		}


		//
		//*****[SUBSCRIBE]
		// 
		public void SubscribeToCtrlEvents()
		{
			try
			{
				// The flag makes a second call a no-op until UnSubscribeToCtrlEvents clears it.
				if(!_isSubscribing)
				{
					_rdIsDry.ValueChanged += new DataValueChangedEventHandler(_onIsDry_ValueChanged);
					_rdCorrF1.ValueChanged += new DataValueChangedEventHandler(_onCorrF1_ValueChanged);
					_rdCorrF2.ValueChanged += new DataValueChangedEventHandler(_onCorrF2_ValueChanged);

					_isSubscribing = true;
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}
		public void UnSubscribeToCtrlEvents()
		{
			try
			{
				// Removes only what SubscribeToCtrlEvents added; the dry handler attached in the
				// constructor stays until Dispose.
				if(_isSubscribing)
				{
					_rdIsDry.ValueChanged -= new DataValueChangedEventHandler(_onIsDry_ValueChanged);
					_rdCorrF1.ValueChanged -= new DataValueChangedEventHandler(_onCorrF1_ValueChanged);
					_rdCorrF2.ValueChanged -= new DataValueChangedEventHandler(_onCorrF2_ValueChanged);

					_isSubscribing = false;
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}



		//
		//*******[DISPOSE]
		// 
		public void Dispose()
		{
			try
			{
                // The controller and RAPID handlers attached in the constructor are detached
                // before any handle is released.
                _rapid.ExecutionStatusChanged -= new ABB.Robotics.Controllers.RapidDomain.ExecutionStatusChangedEventHandler(_onExecutionStatusChanged);
				_controller.OperatingModeChanged -= new OperatingModeChangedEventHandler(_onOperatingModeChanged);
				// This runs before the null check below, so a second Dispose throws
				// NullReferenceException here. Handlers added by SubscribeToCtrlEvents are not
				// removed by Dispose, so call UnSubscribeToCtrlEvents first.
				_rdIsDry.ValueChanged -= new DataValueChangedEventHandler(_onIsDry_ValueChanged);

				if(_rdIsDry != null)
				{
					_rdIsDry.Dispose();
					_rdIsDry=null;
				}
				if(_rdCorrF1 != null)
				{
					_rdCorrF1.Dispose();
					_rdCorrF1=null;
				}
				if(_rdCorrF2 != null)
				{
					_rdCorrF2.Dispose();
					_rdCorrF2=null;
				}
			}
			catch(Exception e)
			{
				throw e;
			}			
		}
	}









	/// <summary>
	/// Loads one equipment's name and visibility flags from the controller configuration at
	/// construction; the values are read once and not refreshed.
	/// </summary>
	public class GuiConfig_Equipment : IDisposable
	{
        private RapidData _rdEqGui = null;
        private Rapid _rapid = null;
        /// <summary>
        /// Equipment number that selects the configuration instance to read.
        /// </summary>
        private int _eqNo;
        private string _equipName;
        private bool _viewEquipment;
        /// <summary>
        /// The only writable setting; it is not loaded from configuration.
        /// </summary>
        private int _noOfGuns;
        private string _flow1Name;
        private bool _viewFlow1;
        private string _flow2Name;
        private bool _viewFlow2;
        private string _taskName;



		// Constructor
		//
		public GuiConfig_Equipment(int no, DispensingTask dpTask, Rapid rapid)
		{
			try
			{
                _eqNo = no;
                _taskName = dpTask.TaskName;
                _rapid = rapid;

                // Reading happens inside the constructor, so a missing domain, type, instance or
                // attribute, or an unparsable flag, makes construction fail.
                ReadEquipd_gui();
			}
			catch(Exception e)
			{
				throw e;
			}
        }


        //
        //******[PROPERTIES]
        //
        public int EqNo
        {
            get
            {
                return _eqNo;
            }
        }

        public string Name
        {
            get
            {
                return _equipName;
            }
        }

        public bool ViewEq
        {
            get
            {
                return _viewEquipment;
            }
        }

        public int NoOfGuns
        {
            get
            {
                return _noOfGuns;
            }
            set
            {
                _noOfGuns = value;
            }
        }

        public string Flow1Name
        {
            get
            {
                return _flow1Name;
            }
        }

        public bool ViewFlow1
        {
            get
            {
                return _viewFlow1;
            }
        }

        public string Flow2Name
        {
            get
            {
                return _flow2Name;
            }
        }

        public bool ViewFlow2
        {
            get
            {
                return _viewFlow2;
            }
        }








        private void ReadEquipd_gui()
        {
            try
            {
                // Reads the PROC domain, type DISPENSE_GUI, instance named Equipment_ plus the
                // number, e.g. equipment 3 reads Equipment_3. The nested using blocks release the
                // attributes, instance, type and domain in reverse order once the values are
                // copied.
                using (Domain dom = DispenseSystem.Controller.Configuration.GetDomain("PROC"))
                {
                    using (ABB.Robotics.Controllers.ConfigurationDomain.Type pst = dom.GetType("DISPENSE_GUI"))
                    {
                        using (ABB.Robotics.Controllers.ConfigurationDomain.Instance inst = pst.GetInstance(String.Format("Equipment_{0}",this.EqNo)))
                        {
                            using (ABB.Robotics.Controllers.ConfigurationDomain.Attribute attrEqName = inst.GetAttribute("equipment_name"))
                            {
                                using (ABB.Robotics.Controllers.ConfigurationDomain.Attribute attrEqVisible = inst.GetAttribute("equipment_visible"))
                                {
                                    using (ABB.Robotics.Controllers.ConfigurationDomain.Attribute attrF1Name = inst.GetAttribute("flow1_name"))
                                    {
                                        using (ABB.Robotics.Controllers.ConfigurationDomain.Attribute attrF1Visible = inst.GetAttribute("flow1_visible"))
                                        {
                                            using (ABB.Robotics.Controllers.ConfigurationDomain.Attribute attrF2Name = inst.GetAttribute("flow2_name"))
                                            {
                                                using (ABB.Robotics.Controllers.ConfigurationDomain.Attribute attrF2Visible = inst.GetAttribute("flow2_visible"))
                                                {

                                                    this._equipName = attrEqName.GetValue();
                                                    // Visibility text goes through Convert.ToBoolean:
                                                    // "true" or "TRUE" parse, while "1" or an empty
                                                    // string throw FormatException.
                                                    this._viewEquipment = Convert.ToBoolean(attrEqVisible.GetValue());

                                                    if (this._noOfGuns > 5)
                                                    {
                                                        this._noOfGuns = 5;
                                                    }
                                                    this._flow1Name = attrF1Name.GetValue();
                                                    this._viewFlow1 = Convert.ToBoolean(attrF1Visible.GetValue());
                                                    this._flow2Name = attrF2Name.GetValue();
                                                    this._viewFlow2 = Convert.ToBoolean(attrF2Visible.GetValue());
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private string RemoveQuotationMarks(string textToModify)
        {
            string modText = textToModify;
            try
            {
                int hasQMark = textToModify.IndexOf("\"");
                if (hasQMark >= 0)
                { // The text has quotation marks, remove
                   modText = textToModify.Replace("\"", "");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return modText;
        }

		//
		//*****[DISPOSE]
		// 
		public void Dispose()
		{
			try
			{				
				if(_rdEqGui != null)
				{
					_rdEqGui.Dispose();
					_rdEqGui = null;
				}
			}
			catch(Exception e)
			{
				throw e;
			}			
		}
	}



    /// <summary>
    /// Immutable pair of a signal's default name and the physical signal name it maps to;
    /// default(ChangedSignal) holds two nulls.
    /// </summary>
    public struct ChangedSignal
    {
        public readonly string defaultName;
        public readonly string physicalSignal;
        public ChangedSignal(string dName, string physSignal)
        {
            this.defaultName = dName;
            this.physicalSignal = physSignal;
        }
    }
}
