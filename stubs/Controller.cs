// Stand-in for the robot controller SDK (ABB.Robotics, ABB.Robotics.Controllers,
// ABB.Robotics.Diagnostics): a handle on the virtual controller in the folder that the environment
// variable VIRTUAL_CONTROLLER names. Written from the callers in src/; not the maker's code.
using System;
using ABB.Robotics.Controllers.ConfigurationDomain;
using ABB.Robotics.Controllers.IOSystemDomain;
using ABB.Robotics.Controllers.RapidDomain;

namespace ABB.Robotics
{
    /// <summary>
    /// The error the controller answers with.
    /// </summary>
    public class GeneralException : Exception
    {
        public GeneralException(string message) : base(message)
        {
        }
    }
}

namespace ABB.Robotics.Diagnostics
{
    public static class Trace
    {
        /// <summary>
        /// Writes the line to standard error.
        /// </summary>
        public static void WriteLine(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

namespace ABB.Robotics.Controllers
{
    public enum ControllerOperatingMode
    {
        Auto,
        ManualReduced,
        ManualFullSpeed
    }

    public delegate void OperatingModeChangedEventHandler(object sender, OperatingModeChangedEventArgs e);

    public class OperatingModeChangedEventArgs : EventArgs
    {
        public OperatingModeChangedEventArgs(ControllerOperatingMode newOperatingMode)
        {
            NewOperatingMode = newOperatingMode;
        }

        public ControllerOperatingMode NewOperatingMode { get; private set; }
    }

    /// <summary>
    /// A handle on the virtual controller. All handles on one folder share its state; disposing a
    /// handle only drops the handle's own subscriptions.
    /// </summary>
    public class Controller : IDisposable
    {
        private readonly VirtualController _state;

        public Controller()
        {
            _state = VirtualController.Open(Environment.GetEnvironmentVariable("VIRTUAL_CONTROLLER"));
        }

        public Rapid Rapid
        {
            get { return new Rapid(_state); }
        }

        public IOSystem IOSystem
        {
            get { return new IOSystem(_state); }
        }

        public Configuration Configuration
        {
            get { return new Configuration(_state); }
        }

        /// <summary>
        /// Gets the operating mode; setting it turns the virtual key switch.
        /// </summary>
        public ControllerOperatingMode OperatingMode
        {
            get { return _state.OperatingMode.Value; }
            set { _state.OperatingMode.Value = value; }
        }

        public event OperatingModeChangedEventHandler OperatingModeChanged
        {
            add { _state.OperatingMode.Add(this, value, mode => value(this, new OperatingModeChangedEventArgs(mode))); }
            remove { _state.OperatingMode.Remove(this, value); }
        }

        public void Dispose()
        {
            _state.OperatingMode.RemoveAll(this);
        }
    }
}
