/*
 * Collects, for one dispense equipment, the signal-name parameters configured on the controller so
 * they can be bound to a grid. The constructor opens the PROC configuration domain and reads the
 * attributes of one DISPENSE_SIGNALS instance. It keeps those whose names start with a recognised
 * signal prefix and whose value is not blank, wrapping each in a ChangedSignal.
 * GetTypeOfSignalByName supplies the prefix test, and the two properties expose the collected list
 * and whether it holds anything.
 */
using System;
using System.Collections;
using ABB.Robotics.Controllers.IOSystemDomain;
using ABB.Robotics.Controllers.ConfigurationDomain;
using ABB.Robotics.Controllers;

namespace ABB.Robotics.Processes.Dispense
{
    public class SigNamesConfig
    {
        /// <summary>
        /// Becomes true once the constructor adds at least one signal, and stays false when the
        /// instance yields no usable attribute.
        /// </summary>
        public bool ChangesExist
        {
            get
            {
                return _changesExist;
            }
        }

        public ArrayList ChangedSignals
        {
            get
            {
                return _changedSignals;
            }
        }

        private ArrayList _changedSignals;
        private bool _changesExist;

        #region constructors
        ///<summary>
        /// Class       : SigNamesConfig
        /// Method      : Constructor, creates a SigNamesConfig object
        /// Description : Builds a list of all configured signal names. The list contains <code>ChangedSignal</code> objects.
        ///				  Use the list as a datasource in a Grid (DataGrid) to display a table of ParameterName:CurrentValue:DefaultValue
        /// </summary>
        public SigNamesConfig(int equipNo)
        {
            // The list is created before the try, so ChangedSignals is an empty list, not null,
            // when no attribute qualifies.
            _changedSignals = new ArrayList();
            try
            {
                string cValue, dValue;
                using (Controller myController = new Controller())
                {
                    using (Domain daDomain = myController.Configuration.GetDomain("PROC"))
                    {
                        using (ABB.Robotics.Controllers.ConfigurationDomain.Type daType = daDomain.GetType("DISPENSE_SIGNALS"))
                        {
                            // The instance name is built from the equipment number, so equipNo 2
                            // reads "Equipment_2".
                            Instance myInstanceConfig = daType.GetInstance("Equipment_" + equipNo);

                            // Goes thru all attributes in Instance = Parameter
                            foreach (ABB.Robotics.Controllers.ConfigurationDomain.Attribute att in myInstanceConfig.GetAttributes())
                            {

                                //Hide signals which are not visible from the signal names config page
                                SignalType signalType = GetTypeOfSignalByName(att.GetName());
                                // An attribute is kept only when its name has a known prefix and
                                // its value is neither null, empty nor exactly one space; a value
                                // of two spaces still passes.
                                if (signalType != SignalType.Undefined && !string.IsNullOrEmpty(att.GetValue()) && att.GetValue()!=" ")
                                {
                                    cValue = att.GetValue();
                                    // The current and default values are set to the same
                                    // configured value, so a new entry shows no difference between
                                    // them.
                                    dValue = cValue;
                                    ChangedSignal cSignal = new ChangedSignal(cValue,dValue);
                                    _changedSignals.Add(cSignal);
                                    _changesExist = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
        #endregion

        public SignalType GetTypeOfSignalByName(String name){
            
            // Names shorter than two characters cannot carry a prefix, so they fall through to
            // Undefined.
            if (name != null && name.Length > 1)
            {
                // The match is on the first two characters and is case-sensitive: "doGunOn" gives
                // DigitalOutput, while "DoGunOn" gives Undefined.
                switch (name.Substring(0,2))
                {
                    case "di": return SignalType.DigitalInput;
                    case "do": return SignalType.DigitalOutput;
                    case "ai": return SignalType.AnalogInput;
                    case "ao": return SignalType.AnalogOutput;
                    case "gi": return SignalType.GroupInput;
                    case "go": return SignalType.GroupOutput;
                    default: return SignalType.Undefined;
                }
            }
            return SignalType.Undefined;
        }

        private String GetSignalType(String parameterName)
        {

            if (parameterName != null && parameterName.Length > 1)
            {
                // Maps the same prefixes as GetTypeOfSignalByName to a direction text; both group
                // prefixes give "group", and any other name gives an empty string.
                switch (parameterName.Substring(0, 2))
                {
                    case "di": return "input";
                    case "do": return "output";
                    case "ai": return "input";
                    case "ao": return "output";
                    case "gi": return "group";
                    case "go": return "group";
                    default: return "";
                }
            }
            return "";
        }
    }
}
