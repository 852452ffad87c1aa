/*
 * Reads values from the attributes of type PW_SERVICES_CONFIG in the controller's PROC
 * configuration domain. The constructor throws if the domain, the type or its attribute array is
 * missing. GetPaintConfiguration finds an attribute by case-insensitive name, reads its "Value"
 * field and caches the result under the name exactly as given.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Configuration;
using Attribute = DRAVEVIO.Robotics.Paint.Controller.IRC5.Configuration.Attribute;
using Type = DRAVEVIO.Robotics.Paint.Controller.IRC5.Configuration.Type;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    internal class PaintConfiguration
    {
        private Attribute[] _attributes;
        /// <summary>
        /// The process domain
        /// </summary>
        private Domain _procDomain;
        private Type _pwServicesConfigType;
        private Dictionary<string, string> _values;

        public PaintConfiguration(Configuration.Configuration configuration)
        {
            _values = new Dictionary<string, string>();
            _procDomain = configuration.GetDomain("PROC");
            if (_procDomain == null)
            {
                throw new Exception("Domain: PROC does not exist!");
            }
            _pwServicesConfigType = _procDomain.GetType("PW_SERVICES_CONFIG");
            if (_pwServicesConfigType == null)
            {
                throw new Exception("Type 'PW_SERVICES_CONFIG' does not exist in PROC domain!");
            }
            _attributes = _pwServicesConfigType.Attributes;
            if (_attributes == null)
            {
                throw new Exception("Attributes does not exist in 'PROC/PW_SERVICES_CONFIG'!");
            }
        }

        /// <summary>
        /// Gets the 'Value' from the named attribute in the PROC:PW_SERVICES_CONFIG.
        /// </summary>
        /// <param name="name">The name of the attribute</param>
        /// <returns>The value of the attribute</returns>
        public string GetPaintConfiguration(string name)
        {
            // The cache key is case-sensitive, so "programdirectory" and "ProgramDirectory" are
            // looked up and stored separately.
            if (false == _values.Keys.Contains(name))
            {
                Attribute attrib = _attributes.Where(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (attrib != null)
                {
                    _values.Add(name, attrib.GetValue("Value"));
                }
            }
            // A name with no matching attribute adds nothing to the cache, so this indexer throws
            // KeyNotFoundException.
            return _values[name];
        }
    }
}
