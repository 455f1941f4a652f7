// Stand-in for the controller SDK's system parameters (ABB.Robotics.Controllers.ConfigurationDomain),
// read from the virtual controller's SYSPAR/<DOMAIN>.cfg files. Not the maker's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ABB.Robotics.Controllers.ConfigurationDomain
{
    public class Configuration
    {
        private readonly VirtualController _state;

        internal Configuration(VirtualController state)
        {
            _state = state;
        }

        public Domain GetDomain(string name)
        {
            Dictionary<string, List<CfgInstance>> types;
            if (!_state.Domains.TryGetValue(name, out types))
            {
                throw new GeneralException(string.Format("Unknown configuration domain {0}.", name));
            }
            return new Domain(types);
        }
    }

    public class Domain : IDisposable
    {
        private readonly Dictionary<string, List<CfgInstance>> _types;

        internal Domain(Dictionary<string, List<CfgInstance>> types)
        {
            _types = types;
        }

        public Type GetType(string name)
        {
            List<CfgInstance> instances;
            if (!_types.TryGetValue(name, out instances))
            {
                throw new GeneralException(string.Format("Unknown configuration type {0}.", name));
            }
            return new Type(instances);
        }

        public void Dispose()
        {
        }
    }

    public class Type : IDisposable
    {
        private readonly List<CfgInstance> _instances;

        internal Type(List<CfgInstance> instances)
        {
            _instances = instances;
        }

        /// <summary>
        /// Gets the instance whose -name (or -Name) is the given name, ignoring case.
        /// </summary>
        public Instance GetInstance(string name)
        {
            CfgInstance instance = _instances.FirstOrDefault(i => string.Equals(i.Get("name"), name, StringComparison.OrdinalIgnoreCase));
            if (instance == null)
            {
                throw new GeneralException(string.Format("Unknown configuration instance {0}.", name));
            }
            return new Instance(instance);
        }

        public void Dispose()
        {
        }
    }

    public class Instance : IDisposable
    {
        private readonly CfgInstance _instance;

        internal Instance(CfgInstance instance)
        {
            _instance = instance;
        }

        public Attribute GetAttribute(string name)
        {
            return new Attribute(name, _instance.Get(name));
        }

        public Attribute[] GetAttributes()
        {
            return _instance.Attributes.Select(a => new Attribute(a.Key, a.Value)).ToArray();
        }

        public void Dispose()
        {
        }
    }

    public class Attribute : IDisposable
    {
        private readonly string _name;
        private readonly string _value;

        internal Attribute(string name, string value)
        {
            _name = name;
            _value = value;
        }

        public string GetName()
        {
            return _name;
        }

        public string GetValue()
        {
            return _value;
        }

        public void Dispose()
        {
        }
    }
}
