using System;
using System.Collections;
using System.Threading;
using ABB.Robotics;
using ABB.Robotics.Controllers;
using ABB.Robotics.Controllers.RapidDomain;
using ABB.Robotics.Controllers.ConfigurationDomain;  
using ABB.Robotics.Controllers.IOSystemDomain;
using Type = ABB.Robotics.Controllers.ConfigurationDomain.Type;
using Attribute = ABB.Robotics.Controllers.ConfigurationDomain.Attribute;

namespace ABB.Robotics.Processes.Dispense
{
	/// <summary>
	/// Represents dispense system. 
	/// </summary>
	public class DispenseSystem:IDisposable
	{
		#region private members
		private const string _baseModule = "DPBASE";
		/// <summary>
		/// Static, so all instances share it. Each constructor replaces it, the static Controller
		/// property returns the latest one, and Dispose of any instance disposes it and sets it to
		/// null.
		/// </summary>
		private static Controller _controller;
		private Task[] _tasks;
		private Module[] _modules;
		private GlobalState _globalState;
		private ArrayList _eqGuiConfigs;
		private ArrayList _equipments;
		private ArrayList _dispensingTasks;
		private bool _flowCorrState;
		/// <summary>
		/// Static, so setting AbortInit affects the background read of whichever instance is
		/// running.
		/// </summary>
		private static bool _bAbortInit;
		private bool _bReady;
		#endregion

		#region
		public static bool AbortInit
		{
			get{return _bAbortInit;}
			set{_bAbortInit = value;}
		}
		#endregion

		#region
		/// <summary>
		/// Raised with the Ready value (a boxed bool) as sender; handlers read the sender to learn
		/// the outcome.
		/// </summary>
		public event EventHandler ReadyChanged;
		
		/// <summary>
		/// Constructs a new instance of the DispenseSystem class.
		/// </summary>
		public DispenseSystem()
		{
			// Resets the shared abort flag, so an abort requested for an earlier instance does not
			// stop this one's background read.
			AbortInit = false;
			Ready = false;

			//create controller object
			_controller = new Controller();

			//instantiate dispensing task member
			_dispensingTasks = new ArrayList();

			//instantiate equipment GUI member
			_eqGuiConfigs = new ArrayList();

			//instantiate equipment member
			_equipments = new ArrayList();

			//create dispensing task
			CreateDPTasks();

			//create global state object
			string firstDPTask = ((DispensingTask)_dispensingTasks[0]).TaskName;
			// Order matters here. The dispensing tasks must already exist, because the first one
			// found supplies this task name. With no T_ROB task holding a DPBASE module, the index
			// above throws and construction fails. GetGuiConfiguration then needs the global
			// state's selected task, and CreateEquipments needs the gui configs that it fills.
			_globalState = new GlobalState(_controller, firstDPTask);

			//get gui configuration
			GetGuiConfiguration();

			//create equipments
			CreateEquipments();

			//Start thread that reads equipment signals in background
			System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ReadEquipmentSignals));

			//get global flow correction state
			GetGlobalFlowCorrectionState();
		}

		/// <summary>
		/// Raises ReadyChanged with the current Ready value as sender; its own sender and e are not
		/// used.
		/// </summary>
		private void _ready_Changed(object sender, SignalChangedEventArgs e)
		{
			try
			{
				if (ReadyChanged != null)
				{
					ReadyChanged(this.Ready, EventArgs.Empty);
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		#endregion

		#region DispenseSystem members and properties
		/// <summary>
		/// Finds the DispensingTask object with the same name as the selected dispense program.
		/// </summary>
		public DispensingTask SelectedDispensingTask
		{
			get
			{
				// Returns null after Dispose, and when no task's name matches the selected task.
				if (_dispensingTasks == null || _globalState == null)
				{
					return null;
				}

				foreach (DispensingTask dt in _dispensingTasks)
				{
					if (dt.TaskName == _globalState.SelectedTask)
					{
						return dt;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Indicates whether all dispense signals are read.
		/// </summary>
		public bool Ready
		{
			get {return _bReady;}
			set {_bReady = value;}
		}

		/// <summary>
		/// Gets the number of equipments.
		/// </summary>
		public int NoOfEqs
		{
			get{return _equipments.Count;}
		}

		/// <summary>
		/// Gets the number of dispensing tasks.
		/// </summary>
		public int NoOfDpTasks
		{
			get{return _dispensingTasks.Count;}
		}

		/// <summary>
		/// Gets the global state object.
		/// </summary>
		public GlobalState GlobalState
		{
			get{return _globalState;}
		}

		/// <summary>
		/// Gets the list of equipments.
		/// </summary>
		public ArrayList Equipments
		{
			get{return _equipments;}
		}

		/// <summary>
		/// Gets the list of gui configurations for equipments.
		/// </summary>
		public ArrayList GuiConfigs
		{
			get{return _eqGuiConfigs;}
		}

		/// <summary>
		/// Gets tthe list of dispensing tasks.
		/// </summary>
		public ArrayList DispensingTasks
		{
			get{return _dispensingTasks;}
		}

		/// <summary>
		/// Gets the flow correction state.
		/// </summary>
		public bool FlowCorrectionState
		{
			get{return _flowCorrState;}
		}

		/// <summary>
		/// Gets the current controller.
		/// </summary>
		internal static Controller Controller
		{
			get{return _controller;}
		}

		/// <summary>
		/// Gets the gui configuration for user and manual mode.
		/// </summary>
		private void GetGuiConfiguration()
		{
			try
			{
				// The number of equipments is the length of the equipd array in the selected task.
				// If the value is not an array, aConfig is null and the loop throws.
				using (RapidData rdConfig = SymbolSearch.FindRapidData(_globalState.SelectedTask, "equipdata", "equipd"))
				{
					ArrayData aConfig =rdConfig.Value as ArrayData;
			
					//Check the configuration for each equipment
					for(int i = 0; i < aConfig.Length; i++)
					{
						// Equipment numbers are 1-based: array element i belongs to equipment i +
						// 1. The config is always read through the first dispensing task,
						// whichever task is selected.
						GuiConfig_Equipment myGuiConfig = new GuiConfig_Equipment(i + 1, (DispensingTask)_dispensingTasks[0], _controller.Rapid);
					
						//Only need to view the specified equipment.
						if (myGuiConfig.ViewEq)
						{
							//Put it into ArrayList
							_eqGuiConfigs.Add(myGuiConfig);
						}
						else
						{
							// Hidden equipments are dropped here, so _eqGuiConfigs and _equipments
							// can skip numbers and a list position need not match EqNo.
							myGuiConfig.Dispose();
						}
					}
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
 		}

		/// <summary>
		/// Creates the needed equipments, signals to be viewed in GUI.
		/// </summary>
		private void CreateEquipments()
		{
			try
			{
				for(int i = 0; i < _eqGuiConfigs.Count; i++)
				{
					//Creates equipment object by configuration.
					Equipment equipment = new Equipment(_controller, (GuiConfig_Equipment)_eqGuiConfigs[i]);

					//put it into the collection.
					_equipments.Add(equipment);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Creates the needed DP_TASKS, signals to be viewed in GUI.
		/// </summary>
		private void CreateDPTasks()
		{
			try
			{
				//Get the task list of controller.
				_tasks = _controller.Rapid.GetTasks();

				//Get the Robot DispensingTask
				for(int i = 0; i < _tasks.Length; i++)
				{
					// Only tasks whose name starts with "T_ROB" and that contain a DPBASE module
					// become dispensing tasks. The break adds each task at most once.
					if(_tasks[i].Name.StartsWith("T_ROB"))  //Only the Robot task allows
					{
						//Get all modules of this task.
						_modules = _tasks[i].GetModules();	
	
						//Check if the BASE module exists.
						for(int j=0; j<_modules.Length; j++)
						{
							if(_modules[j].Name == _baseModule) 
							{
								//create DispensingTask, try to connect them.
								DispensingTask dpt = new DispensingTask(_controller, _tasks[i]);
								_dispensingTasks.Add(dpt);
								break;
							}
						}
    				}
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		///  Gets the state of the global flow correction from the global data of the system.
		/// </summary>
		private void GetGlobalFlowCorrectionState()
		{
			IRapidData value = null;
			RapidData data = null;
			try
			{
				// The flow correction state falls back to true when there is no selected task,
				// dp_fl_corr_en is not found, or its value cannot be converted.
				if(!string.IsNullOrEmpty(_globalState.SelectedTask))
				{
					data = SymbolSearch.FindRapidData(_globalState.SelectedTask, "bool", "dp_fl_corr_en");
				}

				if( data == null) { _flowCorrState = true; }
				else 
				{
					value = data.Value;
					// Convert.ToBoolean on a string accepts "TRUE" or "FALSE" in any case; other
					// text throws and lands in the catch.
					_flowCorrState = Convert.ToBoolean(value.ToString());
				}
			}
			catch(Exception)
			{
				_flowCorrState = true;
			}
			finally
			{
				if(data != null)
				{
					data.Dispose();
				}
				data =null;
			}
		}		
		#endregion

		#region DispenseSystem methods
		/// <summary>
		/// Compares two equipments by alphabet ignoring case.
		/// </summary>
		public  int CompareNames(string name1, string name2)  
		{
			// Both names are upper-cased before comparing; a null name throws
			// NullReferenceException.
			return String.Compare(name1.ToUpper(), name2.ToUpper());
		}

		/// <summary>
		/// Gets a equipment name with/without id from equipment's configuration.
		/// </summary>
		public string GetCustomizedEquipmentName(int no, bool includeId)
		{
			// no is a 1-based position in Equipments, not an equipment number; the name is then
			// matched by EqNo. Example: equipd holds 3 entries and equipment 2 is hidden, so
			// Equipments holds EqNo 1 and 3, and no = 2 returns "3 - " plus the name of equipment
			// 3. An out-of-range no throws ArgumentOutOfRangeException.
			Equipment eq = (Equipment)Equipments[no - 1];

			foreach (GuiConfig_Equipment gui in GuiConfigs)
			{
				if (eq.EqNo ==  gui.EqNo)
				{
					if (includeId) 
					{
						return string.Format("{0} - {1}", gui.EqNo, gui.Name);
					}
					else
					{
						return gui.Name;
					}
				}
			}
			// Reached only when no gui config carries the equipment's number.
			return string.Empty;
		}
		/// <summary>
		/// Gets a equipment name with its id from equipment's configuration.
		/// </summary>
		public string GetCustomizedEquipmentName(int no)
		{
			return GetCustomizedEquipmentName(no, true);
		}

		/// <summary>
		/// Read equipment signals in background.
		/// </summary>
		public void ReadEquipmentSignals(Object stateInfo)
		{
			// Runs on a thread-pool thread, so ReadyChanged handlers are called off the GUI
			// thread. AbortInit is checked before each equipment; on abort the method returns
			// without setting Ready or raising ReadyChanged.
			try
			{
				foreach (Equipment eq in _equipments)
				{
					if (AbortInit)
					{
						return;
					}
					eq.CreateSignalsToShow();				
				}
				// Ready becomes true only after every equipment has created its signals.
				Ready = true;
				// The sender is the boxed Ready value, not this instance, and e is null here, so
				// handlers must not use e.
				ReadyChanged(Ready, null);
			}
			catch(Exception)
			{
				//The signals could not all be read: tell the waiting GUI that it is not ready.
				if (!Ready)
				{
					// Only raised while Ready is still false, so an exception thrown after Ready
					// was set, for example by a handler, is not reported a second time.
					_ready_Changed(this, null);
				}
			}
		}
		#endregion

		#region IDisposable Members
		/// <summary>
		/// Release all
		/// </summary>
		public void Dispose()
		{
			// Dispensing tasks, equipments, gui configs and the global state are disposed before
			// the controller they were obtained through. Afterwards the list properties return
			// null, and NoOfEqs and NoOfDpTasks throw.
			try
			{
				if (_dispensingTasks != null)
				{
					foreach (DispensingTask dpt in _dispensingTasks)
					{
						dpt.Dispose();
					}
					_dispensingTasks = null;
				}

				if (_equipments != null)
				{
					foreach (Equipment eq in _equipments)
					{
						eq.Dispose();
					}
					_equipments = null;
				}

				if (_eqGuiConfigs != null)
				{
					foreach (GuiConfig_Equipment gui in _eqGuiConfigs)
					{
						gui.Dispose();
					}
					_eqGuiConfigs = null;
				}

				if (_globalState != null)
				{
					_globalState.Dispose();
					_globalState = null;
				}

				if (_controller != null)
				{
					_controller.Dispose();
					_controller = null;
				}

				if (_tasks != null)
				{
					foreach (Task task in _tasks)
					{
						task.Dispose();
					}
					_tasks = null;
				}

				if (_modules != null)
				{
					foreach (Module module in _modules)
					{
						module.Dispose();
					}
					_modules = null;
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		#endregion
	}

	/// <summary>
	/// Represents dispensing task. 
	/// </summary>
	public class DispensingTask:IDisposable
	{		
		#region private members
		private const string _baseModule = "DPBASE";
		private Rapid _rapid;
		private Task _task;
		private RapidData _rdTarget;
		private RapidData _rdBead;
		private RapidData _rdEq;
		private RapidData _rdCorr;
		private bool _isSubscribing;
		private string _taskName = string.Empty;
		private string _programName = string.Empty;
		private string _curTarget = string.Empty;
		private string _curBead = string.Empty;
		private string _curEq = "0";
		private string _curCorrF1 = string.Empty;
		private string _curCorrF2 = string.Empty;
		#endregion

		#region
		/// <summary>
		/// Constructs a new instance of the DispensingTask class.
		/// </summary>
		/// <param name="controller"> The controller object for which the task is created</param>
		/// <param name="task">A rapid task of the dispense program</param>
		public DispensingTask(Controller controller, Task task)
		{
			try
			{
				_rapid = controller.Rapid;
				_task = task;
				_taskName = task.Name;
				// The task's DPBASE module must declare these four data. CreateDPTasks builds a
				// DispensingTask only for tasks that have that module.
				_rdTarget = _rapid.GetRapidData(_taskName, _baseModule, "int_dp_posname");
				_rdBead = _rapid.GetRapidData(_taskName, _baseModule, "cur_bead");
				_rdEq = _rapid.GetRapidData(_taskName, _baseModule, "cur_equipment");
				_rdCorr = _rapid.GetRapidData(_taskName, _baseModule, "int_dp_data");
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		#endregion
		
		#region DispenseTask members and properties
		/// <summary>
		/// Gets the name of dispense rapid program.
		/// </summary>
		public string TaskName{get{return _taskName;}}

		/// <summary>
		/// Gets the name of the current running program of this task.
		/// It is used to resolved the scoped data in order that the GUI created upon them shows the right information.
		/// </summary>
		public string ProgramName
		{
			get 
			{
				// Keeps the last non-empty program name, so the property still answers after the
				// task's program name becomes empty.
				if (_task.ProgramName != string.Empty) 
				{
					_programName = _task.ProgramName;
				}
				return _programName;
			}
		}

		/// <summary>
		/// Gets the current target.
		/// </summary>
		public string CurrentTarget{get{return _curTarget;}}

		/// <summary>
		/// Gets the dispensed bead of current target.
		/// </summary>
		public string CurrentBead{get{return _curBead;}}

		/// <summary>
		/// Gets the current equipment on the current target.
		/// </summary>
		public string CurrentEq{get{return _curEq;}}

		/// <summary>
		/// Gets the current first flow correction factor.
		/// </summary>
		public string CurrentCorrF1{get{return _curCorrF1;}}

		/// <summary>
		/// Gets the current second flow correction factor.
		/// </summary>
		public string CurrentCorrF2{get{return _curCorrF2;}}
		#endregion

		#region
		public event EventHandler TargetChanged;
		public event EventHandler BeadChanged;
		public event EventHandler EquipmentChanged;
		#endregion
		

		#region DispensingTask methods
		/// <summary>
		/// Gets the new named target value.
		/// </summary>
		private void GetCurrentTargetValue()
		{
			try
			{
				if(_rdTarget != null)
				{
					IRapidData value =_rdTarget.Value;
					string val = value.ToString();
					// A RAPID string arrives with its quotes, so an empty string reads as two
					// quote characters. In that case the previous target is kept rather than
					// cleared.
					if(!val.Equals("\"\"")) //Not only nullstring
					{
						//Remove all ""
						_curTarget = RemoveQuotationMarks(val);
					}	
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Gets the nanem of dispensed bead of current target.
		/// </summary>
		private void GetCurrentBeadValue()
		{
			try
			{
				if(_rdBead != null)
				{
					IRapidData value =_rdBead.Value;
					string val = value.ToString();
					// As for the target, an empty bead name leaves the previous one in place.
					if(!val.Equals("\"\"")) //Not only nullstring
					{
						//Remove all ""
						_curBead = RemoveQuotationMarks(val);
					}					
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Gets the current flow correction factors.
		/// </summary>
		private void GetCurrentCorrsValue()
		{
			string[] strRecord;
			try
			{
				// Skipped while the current equipment is "0", which leaves the previous factors in
				// place. _curEq must be read before this runs.
				if(_rdCorr != null && _curEq != "0")
				{
					IRapidData value =_rdCorr.Value;
					string val = value.ToString();
					// Trim removes only the outer brackets, and nested brackets stay attached to
					// their fields. The split is on every comma, so indexes 18 and 24 count
					// flattened components (the 19th and 25th). Fewer than 25 components throws
					// IndexOutOfRangeException.
					val = val.Trim(new char[] {'[',']'});
					strRecord = val.Split(new char[] {','});
					_curCorrF1 = strRecord[18];
					_curCorrF2 = strRecord[24];
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}			
		}

		/// <summary>
		/// Removes quotation marks. 
		/// </summary>
		private string RemoveQuotationMarks(string textToModify)
		{
			string result = textToModify;
			try
			{
				int n = textToModify.IndexOf("\"");

				//Remove all of ""
				if (n>=0)
				{
					// Removes every quote, not only the outer pair: a value read as "p10" with
					// quotes becomes p10, and quotes inside the text go too.
					result = textToModify.Replace("\"","");
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
			return result;
		}
		#endregion
		
		#region EventHandlers for dispensing 
		/// <summary>
		/// EventHandler - called when the _onTarget object has been changed.
		/// </summary>
		private void _onTarget_ValueChanged(object sender, DataValueChangedEventArgs e)
		{
			try
			{	
				GetCurrentTargetValue();
				if (TargetChanged != null)
				{
					TargetChanged(this, EventArgs.Empty);
				}			
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// EventHandler - called when the _onBead object has been changed.
		/// </summary>
		private void _onBead_ValueChanged(object sender, DataValueChangedEventArgs e)
		{
			try
			{	
				GetCurrentBeadValue();
				if (BeadChanged != null)
				{
					BeadChanged(this, EventArgs.Empty);
				}			
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// EventHandler - called when the _onEq object has been changed.
		/// </summary>
		private void _onEq_ValueChanged(object sender, DataValueChangedEventArgs e)
		{
			try
			{	
				// The equipment is read before the factors because GetCurrentCorrsValue tests
				// _curEq.
				GetCurrentEqValue();
				GetCurrentCorrsValue();

				if (EquipmentChanged != null)
				{
					EquipmentChanged(this, EventArgs.Empty);
				}			
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		#endregion

		#region Subscribe / UnSubscribe
		/// <summary>
		/// Subscribes task dependent signals.
		/// Target, bead and equiment signals are subscribed.
		/// (Equiment signals can be unsubscribed/subscribed on this event subscription, if needed.)
		/// </summary>
		public void Subscribe() 
		{
			try
			{
				// The flag keeps the handlers from being attached twice, which would raise each
				// event twice per change.
				if (!_isSubscribing) 
				{
					_rdTarget.ValueChanged += new DataValueChangedEventHandler(_onTarget_ValueChanged);
					_rdBead.ValueChanged += new DataValueChangedEventHandler(_onBead_ValueChanged);
					_rdEq.ValueChanged += new DataValueChangedEventHandler(_onEq_ValueChanged);
					_isSubscribing = true;
				}
			} 
			catch(Exception ex) 
			{
				throw ex;
			}
		}

		/// <summary>
		/// Unsubscribes task dependent signals.
		/// Target, bead and equiment signals are unsubscribed.
		/// (Equiment signals can be unsubscribed/subscribed on their events subscription, if needed.)
		/// </summary>
		public void UnSubscribe() 
		{
			try 
			{
				if (_isSubscribing) 
				{
					// A fresh delegate removes the attached one because delegates compare equal on
					// target and method.
					_rdTarget.ValueChanged -= new DataValueChangedEventHandler(_onTarget_ValueChanged);
					_rdBead.ValueChanged -= new DataValueChangedEventHandler(_onBead_ValueChanged);
					_rdEq.ValueChanged -= new DataValueChangedEventHandler(_onEq_ValueChanged);
					_isSubscribing = false;
				}
			} 
			catch(Exception ex) 
			{
				throw ex;
			}
		}

		/// <summary>
		/// Gets the new value of current equipment.
		/// </summary>
		public void GetCurrentEqValue()
		{
			try
			{
				if(_rdEq != null)
				{
					IRapidData value =_rdEq.Value;
					string val = value.ToString();
					
					//Remove all ""
					_curEq = RemoveQuotationMarks(val);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Updates all data for task.
		/// </summary>
		public void UpdateTaskData()
		{
			// Same order rule: GetCurrentEqValue must come before GetCurrentCorrsValue. Subscribed
			// handlers fire only on change, so call this to load the initial values.
			GetCurrentTargetValue();
			GetCurrentBeadValue();
			GetCurrentEqValue();
			GetCurrentCorrsValue();
		}
		#endregion
		
		#region IDisposable Members

		/// <summary>
		/// Releases all.
		/// </summary>
		public void Dispose()
		{
			try
			{
				// Handlers are detached before the RapidData objects they hang on are disposed.
				UnSubscribe();

				if(_rdTarget != null)
				{
					_rdTarget.Dispose();
					_rdTarget = null;
				}

				if(_rdBead != null)
				{
					_rdBead.Dispose();
					_rdBead = null;
				}
				
				if(_rdEq != null)
				{
					_rdEq.Dispose();
					_rdEq = null;
				}

				if(_rdCorr != null)
				{
					_rdCorr.Dispose();
					_rdCorr = null;
				}

				if(_rapid != null)
				{
					_rapid.Dispose();
					_rapid = null;
				}

				if(_task != null)
				{
					_task.Dispose();
					_task = null;
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		#endregion
	}

	/// <summary>
	/// Represents one equipment. 
	/// </summary>
	public class Equipment:IDisposable
	{
		#region private members
		private IOSystem _ioSystem;
		private GuiConfig_Equipment _guiConfig;
		private int _eqNumber;
		
		private Controller _controller;
		private Domain _procDomain;
		private Domain _eioDomain;
		private Type   _procDispenseSignalType;
		private Type   _eioSignalType;
		private Instance _dispSignalInstance;

		private ArrayList _flowSignals;
		private ArrayList _gunSignals;
		private ArrayList _statusSignals;
		private ActiveSignal _activeSignal;

		private bool _isSubscribing = false;
		private bool _isSubscribingActive = false;
		#endregion

		#region constructor
		/// <summary>
		/// Constructs a new instance of the Equipment class.
		/// </summary>
		/// <param name="controller">The controller</param>
		/// <param name="guiConfig">The gui configuration</param>
		public Equipment(Controller controller, GuiConfig_Equipment guiConfig)
		{
			try
			{
				_eqNumber = guiConfig.EqNo;

				_ioSystem = controller.IOSystem;

				_controller = controller;
				_procDomain = _controller.Configuration.GetDomain("PROC");
				_eioDomain = _controller.Configuration.GetDomain("EIO");
				_procDispenseSignalType = _procDomain.GetType("DISPENSE_SIGNALS");
				_eioSignalType = _eioDomain.GetType("EIO_SIGNAL");
				// Needs a PROC DISPENSE_SIGNALS instance named "Equipment_" plus the number, e.g.
				// "Equipment_2". A missing instance throws out of the DispenseSystem constructor.
				_dispSignalInstance = _procDispenseSignalType.GetInstance("Equipment_" + EqNo);

				_guiConfig = guiConfig;
				
				_flowSignals = new ArrayList();
				_gunSignals = new ArrayList();
				_statusSignals = new ArrayList();
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		#endregion

		#region prorperties
		/// <summary>
		/// Gets the number of the equipment.
		/// </summary>
		public int EqNo{get{return _eqNumber;}}

		/// <summary>
		/// Gets the active signal.
		/// </summary>
		public ActiveSignal ActiveSignal{get{return _activeSignal;}}

		/// <summary>
		/// Gets the flow signals.
		/// </summary>
		public ArrayList FlowSignals{get{return _flowSignals;}}

		/// <summary>
		/// Gets the gun signals.
		/// </summary>
		public ArrayList GunSignals{get{return _gunSignals;}}

		/// <summary>
		/// Gets the status signals.
		/// </summary>
		public ArrayList StatusSignals{get{return _statusSignals;}}
		#endregion

		#region methods
		/// <summary>
		/// Creates a flow signal and adds into list.
		/// </summary>
		/// <param name="cfgAttribute">The config attribute of a signal</param>
		/// <param name="defaultName">The default name of a signal</param>
		private void CreateFlowSignal(string cfgAttribute, string defaultName)
		{
			try
			{
				FlowSignal flowSignal = new FlowSignal(defaultName, GetValueFromDispenseCfg(cfgAttribute),_eqNumber, _ioSystem);
				_flowSignals.Add(flowSignal);
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Gets signal value from dispense config.
		/// </summary>
		private string GetValueFromDispenseCfg(string signalAttrName)
		{
			return GetCfgAttributeValue(_procDomain, _procDispenseSignalType,_dispSignalInstance, signalAttrName);
		}

		/// <summary>
		/// Gets size of the group signal 
		/// </summary>
		/// <param name="signalName"></param>
		/// <returns></returns>
		private int GetSizeOfGroupSignal(string signalName)
		{	
			try
			{
				// A DeviceMap of "a-b" gives b - a + 1 bits, e.g. "8-12" gives 5, and a single bit
				// gives 1. Any failure, including a map that does not split into two parsable
				// shorts, returns 0.
				using (Instance instance = _eioSignalType.GetInstance(signalName)) 
				{
					string devMap = GetCfgAttributeValue(_eioDomain, _eioSignalType, instance, "DeviceMap");
					string[] digits = devMap.Split(new char[]{'-'});
					if (digits.Length > 1) 
					{
						return (short.Parse(digits[1]) - short.Parse(digits[0]) + 1);
					} 
					else if (digits.Length == 1) 
					{
						return 1;
					}
				}
			} 
			catch
			{
			}
			return 0;
		}

		/// <summary>
		/// Gets the value of a config attribute.
		/// </summary>
		/// <param name="domain">The domain</param>
		/// <param name="type">The type</param>
		/// <param name="instance">The instance</param>
		/// <param name="attributeName">The name of the config attribute</param>
		private string GetCfgAttributeValue(Domain domain, Type type, Instance instance, string attributeName)
		{
			using (Attribute attribute = instance.GetAttribute(attributeName)) 
			{
				return attribute.GetValue();
			}
		}

		/// <summary>
		/// Creates gun signals and adds into list.
		/// </summary>
		/// <param name="cfgAttribute">The config attribute of a signal</param>
		private void CreateGunSignals(string cfgAttribute)
		{
			try
			{
				int size = GetSizeOfGroupSignal(GetValueFromDispenseCfg(cfgAttribute));
				// A size of 0 means the group size could not be found; five guns are then assumed.
				_guiConfig.NoOfGuns = (size > 0) ? size : 5;

				for(int j = 1; j <= _guiConfig.NoOfGuns; j++)
				{
					// Gun names are built from the equipment and gun numbers, e.g. equipment 2,
					// gun 3 gives "doEqu2Gun3", used as both default and physical name.
					GunSignal gunSignal = new GunSignal( string.Format("doEqu{0}Gun{1}", _eqNumber, j), string.Format("doEqu{0}Gun{1}", _eqNumber, j), _eqNumber, _ioSystem);
					_gunSignals.Add(gunSignal);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Creates a status signal and adds into list.
		/// </summary>
		/// <param name="cfgAttribute">The config attribute of a signal</param>
		/// <param name="defaultName">The default name of a signal</param>
		private void CreateStatusSignal(string cfgAttribute, string defaultName)
		{
			try
			{
				StatusSignal statusSignal = new StatusSignal(defaultName, GetValueFromDispenseCfg(cfgAttribute), _eqNumber, _ioSystem);
				_statusSignals.Add(statusSignal);
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Creates an active signal.
		/// </summary>
		/// <param name="cfgAttribute">The config attribute of a signal</param>
		/// <param name="defaultName">The default name of a signal</param>
		private void CreateActiveSignal(string cfgAttribute, string defaultName)
		{
			try
			{
				_activeSignal = new ActiveSignal(defaultName, GetValueFromDispenseCfg(cfgAttribute), _eqNumber, _ioSystem);
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Create signals to be shown in GUI.
		/// </summary>
		public void CreateSignalsToShow()
		{
			// Runs on the background thread from ReadEquipmentSignals. Flow signals depend on the
			// gui flags; gun, active and status signals are always created. The lists are not
			// cleared, so a second call appends another set.
			try
			{
				//Create flow signals
				if(_guiConfig.ViewFlow1)
				{
					CreateFlowSignal("ao_flow1", string.Format("aoEqu{0}F1", _eqNumber));
				}
				
				if (_guiConfig.ViewFlow2)
				{
					CreateFlowSignal("ao_flow2", string.Format("aoEqu{0}F2", _eqNumber));
				}
				//Create gun signals
				CreateGunSignals("go_onoff");

				//Create active flag signal
				CreateActiveSignal("do_active", string.Format("doEqu{0}Active", _eqNumber));

				//Create error status signal
				CreateStatusSignal("do_error", string.Format("doEqu{0}Err", _eqNumber));

				//Create overspeed status signal
				CreateStatusSignal("do_overspeed", string.Format("doEqu{0}OvrSpd", _eqNumber));
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		#endregion

		#region updates
		/// <summary>
		/// Updates all signals.
		/// </summary>
		public void UpdateAllSignalValues()
		{
			try
			{
				if (_flowSignals != null)
				{
					foreach (FlowSignal fs in _flowSignals)
					{
						fs.UpdateValue();
					}
				}

				if (_gunSignals != null)
				{
					foreach (GunSignal gs in _gunSignals)
					{
						gs.UpdateValue();
					}
				}

				if (_statusSignals != null)
				{
					foreach (StatusSignal ss in _statusSignals)
					{
						ss.UpdateValue();
					}
				}

				if (_activeSignal != null)
				{
					_activeSignal.UpdateValue();
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Updates active signal.
		/// </summary>
		public void UpdateActiveSignalValue()
		{
			try
			{
				if (_activeSignal != null)
				{
					_activeSignal.UpdateValue();
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		#endregion

		#region Subscribing methods
		/// <summary>
		/// Subscribes active signal.
		/// </summary>
		public void SubscribeActiveSig()
		{
			try
			{
				// Call after CreateSignalsToShow. The flag is set even when no active signal
				// exists yet, and later calls then do nothing until UnSubscribeActiveSig.
				if (!_isSubscribingActive)
				{
					if (_activeSignal != null)
					{
						_activeSignal.Subscribe();
					}//if (_activeSignal
					_isSubscribingActive = true;
				}//if (!_isSubscribingActive
			}//try
			catch(Exception ex)
			{
				throw ex;
			}//catch		
		}//SubscribeActiveSig

		/// <summary>
		/// Unsubscribes active signal.
		/// </summary>
		public void UnSubscribeActiveSig()
		{
			try
			{
				if (_isSubscribingActive)
				{
					if (_activeSignal != null)
					{
						_activeSignal.UnSubscribe();
					}//if (_activeSignal
					_isSubscribingActive = false;
				}//if (_isSubscribingActive
			}//try
			catch(Exception ex)
			{
				throw ex;
			}//catch	
		}//UnSubscribeActiveSig

		/// <summary>
		/// Subscribes all signals for equipment, except active signal.
		/// </summary>
		public void SubscribeEquipmentSignalsExceptActive()
		{
			try
			{
				// Same precondition as for the active signal: signals created after this call are
				// not subscribed.
				if (!_isSubscribing)
				{
					if (_flowSignals != null)
					{
						foreach (FlowSignal fs in _flowSignals)
						{
							fs.Subscribe();
						}
					}//if (_flowSignals
					
					if (_gunSignals != null)
					{
						foreach (GunSignal gs in _gunSignals)
						{
							gs.Subscribe();
						}
					}//if (_gunSignals

					if (_statusSignals != null)
					{
						foreach (StatusSignal ss in _statusSignals)
						{
							ss.Subscribe();
						}
					}//if (_statusSignals

					_isSubscribing = true;

				}//if (!_isSubscribing)
			}//try
			catch(Exception ex)
			{
				throw ex;
			}//catch		
		}//SubscribeEquipmentSignalsExceptActive

		/// <summary>
		/// Unsubscribes all signals for equipment, except active signal.
		/// </summary>
		public void UnSubscribeEquipmentSignalsExceptActive()
		{
			try
			{
				if (_isSubscribing)
				{
					if (_flowSignals != null)
					{
						foreach (FlowSignal fs in _flowSignals)
						{
							fs.UnSubscribe();
						}
					}//if (_flowSignals
					
					if (_gunSignals != null)
					{
						foreach (GunSignal gs in _gunSignals)
						{
							gs.UnSubscribe();
						}
					}//if (_gunSignals

					if (_statusSignals != null)
					{
						foreach (StatusSignal ss in _statusSignals)
						{
							ss.UnSubscribe();
						}
					}//if (_statusSignals

					_isSubscribing = false;

				}//if (_isSubscribing)
			}//try
			catch(Exception ex)
			{
				throw ex;
			}//catch	
		}//UnSubscribeEquipmentSignalsExceptActive
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			try
			{
				// Signals are disposed before the IO system they were created with.
				if (_flowSignals != null)
				{
					foreach (FlowSignal fs in _flowSignals)
					{
						fs.Dispose();
					}
					_flowSignals.Clear();
					_flowSignals = null;
				}

				if (_gunSignals != null)
				{
					foreach (GunSignal gs in _gunSignals)
					{
						gs.Dispose();
					}
					_gunSignals.Clear();
					_gunSignals = null;
				}

				if (_statusSignals != null)
				{
					foreach (StatusSignal ss in _statusSignals)
					{
						ss.Dispose();
					}
					_statusSignals.Clear();
					_statusSignals = null;
				}

				if (_activeSignal != null)
				{
					_activeSignal.Dispose();
					_activeSignal = null;
				}

				if (_ioSystem != null)
				{
					_ioSystem.Dispose();
					_ioSystem = null;
				}

				if (_procDomain != null)
				{
					_procDomain.Dispose();
					_procDomain = null;
				}

				if (_eioDomain != null)
				{
					_eioDomain.Dispose();
					_eioDomain = null;
				}

				if (_procDispenseSignalType !=null)
				{
					_procDispenseSignalType.Dispose();
					_procDispenseSignalType = null;
				}

				if (_eioSignalType != null)
				{
					_eioSignalType.Dispose();
					_eioSignalType = null;
				}

				if(_dispSignalInstance != null)
				{
					_dispSignalInstance.Dispose();
					_dispSignalInstance = null;
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		#endregion
	}

	/// <summary>
	/// Base class for refreshable equipment signals.
	/// </summary>
	public abstract class EquipmentSignal : IDisposable
	{
		#region protected members
		/// <summary>
		/// Gets/sets the signal is subscribed or not.
		/// </summary>
		public bool isSubscribed;

		protected IOSystem _ioSystem;
		protected string _defaultName;
		protected string _physicalName;
		protected float _curVal;
		protected int _eqNo;
		#endregion

		#region constructor
		/// <summary>
		/// Constructs a new instance of the EquipmentSignal class.
		/// </summary>
		/// <param name="dName">The default name of the signal</param>
		/// <param name="pName">The phisycal name of the signal</param>
		/// <param name="no">The equipment number</param>
		/// <param name="io">The io system</param>
		public EquipmentSignal(string dName, string pName,int no, IOSystem io)
		{
			try
			{
				_ioSystem = io;
				_defaultName = dName;
				_physicalName = pName;
				_eqNo = no;
				// Value reads 0 until the first UpdateValue.
				_curVal = 0f;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		#endregion

		#region public properties
		/// <summary>
		/// Gets the default name of the signal.
		/// </summary>
		public string DefaultName{get{return _defaultName;}}
		
		/// <summary>
		/// Gets the phisycal name of the signal.
		/// </summary>
		public string RealName{get{return _physicalName;}}

		/// <summary>
		/// Gets the value of the signal.
		/// </summary>
		public float Value{get{return _curVal;}}
		
		/// <summary>
		/// Gets the equipment number of the signal.
		/// </summary>
		public int EqNumber{get{return _eqNo;}}
		#endregion

		#region public methods
		/// <summary>
		/// Updates the signal.
		/// </summary>
		public abstract void UpdateValue();

		/// <summary>
		/// Writes a value to the controller.
		/// </summary>
		/// <param name="newValue">The new value</param>
		public abstract void WriteToController(float newValue);

		/// <summary>
		/// Subscribes the signal.
		/// </summary>
		public abstract void Subscribe();

		/// <summary>
		/// Unsubscribes the signal.
		/// </summary>
		public abstract void UnSubscribe();
		#endregion

		#region
		/// <summary>
		/// Releases the resources held by the signal.
		/// </summary>
		public abstract  void Dispose();
		#endregion
	}
}
