// Stand-in for the controller SDK's I/O system (ABB.Robotics.Controllers.IOSystemDomain): the signals
// that EIO type EIO_SIGNAL of the virtual controller declares, with values shared by all handles.
// Not the maker's code.
using System;

namespace ABB.Robotics.Controllers.IOSystemDomain
{
    public enum SignalType
    {
        Undefined,
        DigitalInput,
        DigitalOutput,
        AnalogInput,
        AnalogOutput,
        GroupInput,
        GroupOutput
    }

    public delegate void SignalChangedEventHandler(object sender, SignalChangedEventArgs e);

    public class SignalState
    {
        internal SignalState(float value)
        {
            Value = value;
        }

        public float Value { get; private set; }
    }

    public class SignalChangedEventArgs : EventArgs
    {
        internal SignalChangedEventArgs(float value)
        {
            NewSignalState = new SignalState(value);
        }

        public SignalState NewSignalState { get; private set; }
    }

    public class IOSystem : IDisposable
    {
        private readonly VirtualController _state;

        internal IOSystem(VirtualController state)
        {
            _state = state;
        }

        /// <summary>
        /// Gets the signal declared under that name: AI/AO analog, DI/DO digital; null when unknown.
        /// </summary>
        public Signal GetSignal(string name)
        {
            VirtualSignal signal;
            if (!_state.Signals.TryGetValue(name, out signal))
            {
                return null;
            }
            switch (signal.Type)
            {
                case "AI":
                case "AO": return new AnalogSignal(signal);
                case "DI":
                case "DO": return new DigitalSignal(signal);
                default: return new Signal(signal);
            }
        }

        public void Dispose()
        {
        }
    }

    public class Signal : IDisposable
    {
        internal readonly VirtualSignal _signal;

        internal Signal(VirtualSignal signal)
        {
            _signal = signal;
        }

        /// <summary>
        /// Gets the value, or sets it and tells every handle of the signal.
        /// </summary>
        public float Value
        {
            get { return _signal.Value.Value; }
            set { _signal.Value.Value = value; }
        }

        public event SignalChangedEventHandler Changed
        {
            add { _signal.Value.Add(this, value, v => value(this, new SignalChangedEventArgs(v))); }
            remove { _signal.Value.Remove(this, value); }
        }

        public void Dispose()
        {
            _signal.Value.RemoveAll(this);
        }
    }

    public class AnalogSignal : Signal
    {
        internal AnalogSignal(VirtualSignal signal) : base(signal)
        {
        }

        public float MinValue
        {
            get { return _signal.MinValue; }
        }

        public float MaxValue
        {
            get { return _signal.MaxValue; }
        }
    }

    public class DigitalSignal : Signal
    {
        internal DigitalSignal(VirtualSignal signal) : base(signal)
        {
        }

        public void Set()
        {
            Value = 1f;
        }

        public void Reset()
        {
            Value = 0f;
        }
    }
}
