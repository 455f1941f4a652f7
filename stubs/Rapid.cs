// Stand-in for the controller SDK's RAPID domain (ABB.Robotics.Controllers.RapidDomain): the tasks,
// modules and module data of the virtual controller's RAPID/<task>/<module>.mod files, with values
// shared by all handles. Not the maker's code.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ABB.Robotics.Controllers.RapidDomain
{
    public enum ExecutionStatus
    {
        Stopped,
        Running
    }

    public delegate void ExecutionStatusChangedEventHandler(object sender, ExecutionStatusChangedEventArgs e);

    public class ExecutionStatusChangedEventArgs : EventArgs
    {
        internal ExecutionStatusChangedEventArgs(ExecutionStatus newStatus)
        {
            NewStatus = newStatus;
        }

        public ExecutionStatus NewStatus { get; private set; }
    }

    public delegate void DataValueChangedEventHandler(object sender, DataValueChangedEventArgs e);

    public class DataValueChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Kinds of data: VAR is VariableReadWrite, PERS PersistentReadWrite; CONST is none of these.
    /// </summary>
    [Flags]
    public enum SymbolTypes
    {
        VariableReadWrite = 1,
        VariableReadOnly = 2,
        DisabledVariableReadOnly = 4,
        PersistentReadWrite = 8,
        PersistentReadOnly = 16
    }

    public enum SymbolSearchMethod
    {
        Block
    }

    public class RapidSymbolSearchProperties
    {
        /// <summary>
        /// Gets properties that find the global VAR and PERS data.
        /// </summary>
        public static RapidSymbolSearchProperties CreateDefault()
        {
            return new RapidSymbolSearchProperties
            {
                SymbolType = SymbolTypes.VariableReadWrite | SymbolTypes.PersistentReadWrite,
                GlobalRapidSymbol = true
            };
        }

        public SymbolSearchMethod SearchMethod { get; set; }
        public SymbolTypes SymbolType { get; set; }
        public bool Recursive { get; set; }
        public bool GlobalRapidSymbol { get; set; }
        public bool LocalRapidSymbol { get; set; }
        public bool IsInUse { get; set; }
    }

    public class Rapid : IDisposable
    {
        private readonly VirtualController _state;

        internal Rapid(VirtualController state)
        {
            _state = state;
        }

        public Task[] GetTasks()
        {
            return _state.Tasks.Select(t => new Task(t)).ToArray();
        }

        public Task GetTask(string name)
        {
            VirtualTask task = _state.Tasks.FirstOrDefault(t => SameName(t.Name, name));
            if (task == null)
            {
                throw new GeneralException(string.Format("Unknown task {0}.", name));
            }
            return new Task(task);
        }

        public RapidData GetRapidData(string task, string module, string name)
        {
            VirtualDatum datum = _state.Tasks.Where(t => SameName(t.Name, task)).SelectMany(t => t.Modules)
                .Where(m => SameName(m.Name, module)).SelectMany(m => m.Data).FirstOrDefault(d => SameName(d.Name, name));
            if (datum == null)
            {
                throw new GeneralException(string.Format("Unknown RAPID data {0}/{1}/{2}.", task, module, name));
            }
            return new RapidData(datum);
        }

        /// <summary>
        /// Gets the execution status; setting it presses the virtual start or stop button.
        /// </summary>
        public ExecutionStatus ExecutionStatus
        {
            get { return _state.ExecutionStatus.Value; }
            // Setting the status here starts or stops execution directly; in the PC SDK this
            // property can only be read, and execution is started and stopped through method
            // calls.
            set { _state.ExecutionStatus.Value = value; }
        }

        public event ExecutionStatusChangedEventHandler ExecutionStatusChanged
        {
            add { _state.ExecutionStatus.Add(this, value, s => value(this, new ExecutionStatusChangedEventArgs(s))); }
            remove { _state.ExecutionStatus.Remove(this, value); }
        }

        public void Dispose()
        {
            _state.ExecutionStatus.RemoveAll(this);
        }

        internal static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Task : IDisposable
    {
        private readonly VirtualTask _task;

        internal Task(VirtualTask task)
        {
            _task = task;
        }

        public string Name
        {
            get { return _task.Name; }
        }

        /// <summary>
        /// Gets the name of the module that holds PROC main, else "".
        /// </summary>
        public string ProgramName
        {
            get { return _task.Modules.Where(m => m.HasMain).Select(m => m.Name).FirstOrDefault() ?? string.Empty; }
        }

        public Module[] GetModules()
        {
            return _task.Modules.Select(m => new Module(m.Name)).ToArray();
        }

        /// <summary>
        /// Finds the task's module data of the kinds, scope, type and name asked for (an empty type or
        /// name matches all). A type written RAPID/task/module/type must be a RECORD of that module.
        /// </summary>
        public RapidSymbol[] SearchRapidSymbol(RapidSymbolSearchProperties properties, string dataType, string name)
        {
            Match path = Regex.Match(dataType, "^RAPID/[^/]+/([^/]+)/([^/]+)$");
            if (path.Success)
            {
                dataType = path.Groups[2].Value;
                if (!_task.Modules.Any(m => Rapid.SameName(m.Name, path.Groups[1].Value) && m.Records.Any(r => Rapid.SameName(r, dataType))))
                {
                    throw new GeneralException(string.Format("Data type {0} not found.", path.Value));
                }
            }
            return _task.Modules.SelectMany(m => m.Data)
                .Where(d => (d.Kind & properties.SymbolType) != 0
                    && (d.Local ? properties.LocalRapidSymbol : properties.GlobalRapidSymbol)
                    && (name.Length == 0 || Rapid.SameName(d.Name, name))
                    && (dataType.Length == 0 || Rapid.SameName(d.Type, dataType)))
                .Select(d => (RapidSymbol)new RapidData(d)).ToArray();
        }

        public void Dispose()
        {
        }
    }

    public class Module : IDisposable
    {
        internal Module(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void Dispose()
        {
        }
    }

    public class RapidSymbol : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// A handle on one datum; what one handle writes every handle reads, and every one is told.
    /// </summary>
    public class RapidData : RapidSymbol
    {
        private readonly VirtualDatum _datum;

        internal RapidData(VirtualDatum datum)
        {
            _datum = datum;
        }

        public IRapidData Value
        {
            get
            {
                if (_datum.Length > 0)
                {
                    return new ArrayData(_datum.Length, _datum.Value.Value);
                }
                return new RapidValue(_datum.Type, _datum.Value.Value);
            }
            // This stub writes the value without any mastership check; the PC SDK rejects writes
            // to RAPID data unless Rapid mastership is held.
            set { _datum.Value.Value = value.ToString(); }
        }

        public event DataValueChangedEventHandler ValueChanged
        {
            add { _datum.Value.Add(this, value, v => value(this, new DataValueChangedEventArgs())); }
            remove { _datum.Value.Remove(this, value); }
        }

        public override void Dispose()
        {
            _datum.Value.RemoveAll(this);
        }
    }

    /// <summary>
    /// A RAPID value; ToString() gives its literal.
    /// </summary>
    public interface IRapidData
    {
        void FillFromString(string newValue);
    }

    /// <summary>
    /// A value of an atomic or record type.
    /// </summary>
    internal class RapidValue : IRapidData
    {
        private readonly string _type;
        private string _literal;

        public RapidValue(string type, string literal)
        {
            _type = type.ToLowerInvariant();
            _literal = literal;
        }

        /// <summary>
        /// Takes a new literal: a bool True/False in any case, a num a number.
        /// </summary>
        public void FillFromString(string newValue)
        {
            string literal = VirtualController.Literal(newValue);
            bool flag;
            double number;
            if (_type == "bool")
            {
                if (!bool.TryParse(literal, out flag))
                {
                    throw new GeneralException(string.Format("{0} is no bool.", newValue));
                }
                literal = flag ? "TRUE" : "FALSE";
            }
            else if (_type == "num" && !double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                throw new GeneralException(string.Format("{0} is no num.", newValue));
            }
            _literal = literal;
        }

        public override string ToString()
        {
            return _literal;
        }
    }

    public class ArrayData : IRapidData
    {
        private string _literal;

        internal ArrayData(int length, string literal)
        {
            Length = length;
            _literal = literal;
        }

        public int Length { get; private set; }

        public void FillFromString(string newValue)
        {
            _literal = VirtualController.Literal(newValue);
        }

        public override string ToString()
        {
            return _literal;
        }
    }
}
