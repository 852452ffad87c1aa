using System;
using System.Linq;

using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Internal;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// Representation of a program.
    /// </summary>
    public class Program : IComparable
    {
        private Mapping _mappingProgramAlias;
        private Mapping _mappingProgramIndex;
        private int m_Index = -1;
        private string m_Path = String.Empty;

        internal Program(Mappings mappings, int index, string path)
        {
            try
            {
                // The mappings are fetched here; either may be null, and Name checks for that.
                _mappingProgramAlias = mappings.Get("ProgramAliasFile");
                _mappingProgramIndex = mappings.Get("ProgramIndexFile");
                m_Index = index;
                m_Path = path;
                //Trigger of module name extraction...
                _ = Module;
            }
            catch (Exception ex)
            { Log.Exception(ex); }

        }

        /// <summary>
        /// Index is the sort key for CompareTo and the key into both mappings.
        /// </summary>
        public int Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }

        /// <summary>
        /// Gets the path to the program which is corresponding to this index.
        /// </summary>
        public string Path
        {
            get { return m_Path; }
        }

        /// <summary>
        /// Gets the program name from mapping. 
        /// If no mapping exists Mx (where x is the number given in filename) is returned.
        /// </summary>
        public string Name
        {
            get
            {
                try
                {
                    string name = string.Empty;
                    if (_mappingProgramAlias != null)
                    {
                        name = _mappingProgramAlias.Get(this.Index);
                    }
                    // Order of precedence: alias, then index mapping, then module name from the
                    // path, then "M" plus index, e.g. "M3".
                    if (name.Length > 0)
                    {
                        return name;
                    }
                    if (_mappingProgramIndex != null)
                    {
                        name = _mappingProgramIndex.Get(this.Index);
                    }
                    if (name.Length > 0)
                    {
                        return name;
                    }
                    if (Module.Length > 0)
                    {
                        return Module;
                    }
                    // Indexes below 1 have no generated name.
                    if (this.Index < 1)
                    {
                        return string.Empty;
                    }
                    return "M" + this.Index.ToString();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// The name of the module that this program represents. 
        /// </summary>
        public string Module
        {
            get
            {

                // The module name is the text between the last '/' and the last '.', e.g.
                // "HOME:/prg/M5.mod" gives "M5". A path with a dot only before the last slash has
                // none.
                if ((m_Path.Length > 0) && (m_Path.IndexOf('/') > -1) && (m_Path.LastIndexOf('.') > m_Path.LastIndexOf('/')))
                {
                    int start = m_Path.LastIndexOf('/') + 1;
                    int end = m_Path.LastIndexOf('.');
                    return m_Path.Substring(start, end - start);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the name of the program.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Checks for equality based on program names.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Equality compares names case-insensitively, and GetHashCode hashes the name the same
            // way.
            Program p = obj as Program;
            if (p == null)
            {
                return base.Equals(obj);
            }
            return Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        /// <summary>
        /// Orders by Index only, so programs with equal names can still sort apart.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            if (obj is Program)
            {
                Program p = (Program)obj;
                return this.Index.CompareTo(p.Index);
            }
            else
            {
                throw new Exception("Object is not a Program");
            }
        }
    }
}
