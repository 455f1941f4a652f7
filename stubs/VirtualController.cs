// Stand-in for the robot controller: the state of one virtual controller folder, shared by every
// Controller handle of the process on that folder. It is read once from SYSPAR/<DOMAIN>.cfg and
// RAPID/<task>/<module>.mod, keeps the values that change, and tells the subscribed handles of each
// change. Not the maker's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ABB.Robotics.Controllers.RapidDomain;

namespace ABB.Robotics.Controllers
{
    /// <summary>
    /// A value of the virtual controller and the handlers, one list for all handles, told when it is set.
    /// </summary>
    internal class Cell<T>
    {
        private readonly List<Tuple<object, Delegate, Action<T>>> _handlers = new List<Tuple<object, Delegate, Action<T>>>();
        private T _value;

        public Cell(T value)
        {
            _value = value;
        }

        /// <summary>
        /// Gets the value, or stores it and raises the change on every subscribed handle, synchronously.
        /// </summary>
        public T Value
        {
            get { lock (_handlers) { return _value; } }
            set
            {
                Tuple<object, Delegate, Action<T>>[] handlers;
                lock (_handlers)
                {
                    _value = value;
                    handlers = _handlers.ToArray();
                }
                foreach (Tuple<object, Delegate, Action<T>> handler in handlers)
                {
                    handler.Item3(value);
                }
            }
        }

        public void Add(object owner, Delegate handler, Action<T> call)
        {
            lock (_handlers) { _handlers.Add(Tuple.Create(owner, handler, call)); }
        }

        public void Remove(object owner, Delegate handler)
        {
            lock (_handlers)
            {
                int i = _handlers.FindLastIndex(h => h.Item1 == owner && Equals(h.Item2, handler));
                if (i >= 0)
                {
                    _handlers.RemoveAt(i);
                }
            }
        }

        public void RemoveAll(object owner)
        {
            lock (_handlers) { _handlers.RemoveAll(h => h.Item1 == owner); }
        }
    }

    /// <summary>
    /// One instance line of a cfg type: its attributes in the order written.
    /// </summary>
    internal class CfgInstance
    {
        public readonly List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Gets an attribute's value; one the line doesn't give reads as "" (the cfg default).
        /// </summary>
        public string Get(string name)
        {
            return Attributes.FirstOrDefault(a => string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;
        }
    }

    internal class VirtualDatum
    {
        public string Name, Type;
        public SymbolTypes Kind;
        public bool Local;
        public int Length;
        public Cell<string> Value;
    }

    internal class VirtualModule
    {
        public string Name;
        public bool HasMain;
        public List<string> Records = new List<string>();
        public List<VirtualDatum> Data = new List<VirtualDatum>();
    }

    internal class VirtualTask
    {
        public string Name;
        public List<VirtualModule> Modules = new List<VirtualModule>();
    }

    internal class VirtualSignal
    {
        public string Type;
        public float MinValue, MaxValue;
        public Cell<float> Value = new Cell<float>(0f);
    }

    /// <summary>
    /// The virtual controller of one folder.
    /// </summary>
    internal class VirtualController
    {
        private static readonly Dictionary<string, VirtualController> _open = new Dictionary<string, VirtualController>();

        public readonly Cell<ControllerOperatingMode> OperatingMode = new Cell<ControllerOperatingMode>(ControllerOperatingMode.Auto);
        public readonly Cell<ExecutionStatus> ExecutionStatus = new Cell<ExecutionStatus>(RapidDomain.ExecutionStatus.Stopped);
        public readonly Dictionary<string, Dictionary<string, List<CfgInstance>>> Domains = new Dictionary<string, Dictionary<string, List<CfgInstance>>>(StringComparer.OrdinalIgnoreCase);
        public readonly List<VirtualTask> Tasks = new List<VirtualTask>();
        public readonly Dictionary<string, VirtualSignal> Signals = new Dictionary<string, VirtualSignal>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Opens the virtual controller of a folder; every call on the same folder gets the same state.
        /// </summary>
        public static VirtualController Open(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                throw new GeneralException(string.Format("No virtual controller: set VIRTUAL_CONTROLLER to its folder (now '{0}').", folder));
            }
            string key = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            lock (_open)
            {
                VirtualController controller;
                if (!_open.TryGetValue(key, out controller))
                {
                    controller = new VirtualController(key);
                    _open[key] = controller;
                }
                return controller;
            }
        }

        private VirtualController(string folder)
        {
            foreach (string file in Directory.GetFiles(Path.Combine(folder, "SYSPAR"), "*.cfg"))
            {
                Domains[Path.GetFileNameWithoutExtension(file)] = ReadCfg(file);
            }
            List<CfgInstance> signals;
            if (Domains.ContainsKey("EIO") && Domains["EIO"].TryGetValue("EIO_SIGNAL", out signals))
            {
                foreach (CfgInstance signal in signals)
                {
                    Signals[signal.Get("Name")] = new VirtualSignal
                    {
                        Type = signal.Get("SignalType").ToUpperInvariant(),
                        MinValue = ReadFloat(signal.Get("MinLog")),
                        MaxValue = ReadFloat(signal.Get("MaxLog"))
                    };
                }
            }
            foreach (string taskFolder in Directory.GetDirectories(Path.Combine(folder, "RAPID")).OrderBy(f => f, StringComparer.Ordinal))
            {
                VirtualTask task = new VirtualTask { Name = Path.GetFileName(taskFolder) };
                foreach (string file in Directory.GetFiles(taskFolder, "*.mod").OrderBy(f => f, StringComparer.Ordinal))
                {
                    task.Modules.Add(ReadModule(file));
                }
                Tasks.Add(task);
            }
        }

        /// <summary>
        /// Reads a cfg file: a line "TYPE:" starts a type, each "-attribute value" line (continued over
        /// lines that end in a backslash) is one instance of it.
        /// </summary>
        private static Dictionary<string, List<CfgInstance>> ReadCfg(string file)
        {
            Dictionary<string, List<CfgInstance>> types = new Dictionary<string, List<CfgInstance>>(StringComparer.OrdinalIgnoreCase);
            List<CfgInstance> type = null;
            string line = string.Empty;
            foreach (string raw in File.ReadAllLines(file))
            {
                line += raw.Trim();
                if (line.EndsWith("\\"))
                {
                    line = line.TrimEnd('\\') + " ";
                    continue;
                }
                if (Regex.IsMatch(line, @"^\w+:$"))
                {
                    type = types[line.TrimEnd(':')] = new List<CfgInstance>();
                }
                else if (line.StartsWith("-") && type != null)
                {
                    CfgInstance instance = new CfgInstance();
                    foreach (Match m in Regex.Matches(line, "-(\\w+)\\s+(?:\"([^\"]*)\"|(\\S+))"))
                    {
                        instance.Attributes.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value));
                    }
                    type.Add(instance);
                }
                line = string.Empty;
            }
            return types;
        }

        /// <summary>
        /// Reads a RAPID module: its RECORD types, whether it holds PROC main, and its module data
        /// ([LOCAL] VAR|PERS|CONST type name[{n}] [:= literal];); "!" starts a comment.
        /// </summary>
        private static VirtualModule ReadModule(string file)
        {
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            string text = Regex.Replace(File.ReadAllText(file), "(\"[^\"]*\")|![^\r\n]*", "$1");
            Match name = Regex.Match(text, @"\bMODULE\s+(\w+)", options);
            VirtualModule module = new VirtualModule
            {
                Name = name.Success ? name.Groups[1].Value : Path.GetFileNameWithoutExtension(file),
                HasMain = Regex.IsMatch(text, @"\bPROC\s+main\s*\(", options)
            };
            foreach (Match record in Regex.Matches(text, @"\bRECORD\s+(\w+)", options))
            {
                module.Records.Add(record.Groups[1].Value);
            }
            text = Regex.Replace(text, @"\b(PROC|FUNC|TRAP|RECORD)\b.*?\bEND\1\b", string.Empty, options);
            string declaration = "\\b(LOCAL\\s+)?(VAR|PERS|CONST)\\s+(\\w+)\\s+(\\w+)\\s*(?:\\{\\s*(\\d+)\\s*\\})?\\s*(?::=((?:\"[^\"]*\"|[^;\"])*))?;";
            foreach (Match m in Regex.Matches(text, declaration, options))
            {
                string kind = m.Groups[2].Value.ToUpperInvariant();
                int length = m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 0;
                module.Data.Add(new VirtualDatum
                {
                    Local = m.Groups[1].Success,
                    Kind = kind == "VAR" ? SymbolTypes.VariableReadWrite : kind == "PERS" ? SymbolTypes.PersistentReadWrite : 0,
                    Type = m.Groups[3].Value,
                    Name = m.Groups[4].Value,
                    Length = length,
                    Value = new Cell<string>(m.Groups[6].Success ? Literal(m.Groups[6].Value) : DefaultLiteral(m.Groups[3].Value, length))
                });
            }
            return module;
        }

        /// <summary>
        /// Gives a RAPID literal as the controller writes it: no white space outside strings.
        /// </summary>
        public static string Literal(string text)
        {
            return Regex.Replace(text, "(\"[^\"]*\")|\\s+", "$1");
        }

        private static string DefaultLiteral(string type, int length)
        {
            string value;
            switch (type.ToLowerInvariant())
            {
                case "num": value = "0"; break;
                case "bool": value = "FALSE"; break;
                case "string": value = "\"\""; break;
                default: value = string.Empty; break;
            }
            return length > 0 ? "[" + string.Join(",", Enumerable.Repeat(value, length)) + "]" : value;
        }

        private static float ReadFloat(string text)
        {
            float value;
            return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0f;
        }
    }
}
