/*
 * Material pairs an index with the "MaterialAliasFile" mapping and reads its display name from
 * that mapping on each access. Equality and hash codes go by name ignoring case, while sorting
 * goes by index, so two materials with the same name but different indices are equal yet sort
 * apart.
 */
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// All this object is the mapping between a material name and a material index
    /// </summary>
    public class Material : IComparable
    {
        private Mapping m_Mapping;
        /// <summary>
        /// Stays -1 until the constructor sets it; changing it later through the setter changes
        /// Name too.
        /// </summary>
        private Int32 m_Index = -1;

        internal Material( Mappings mappings, Int32 index )
        {
            m_Index = index;
            // The mapping is fetched once here; Name looks up the current index in it on every
            // read.
            m_Mapping = mappings.Get( "MaterialAliasFile" );
        }

        public Int32 Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }

        public String Name
        {
            get
            {
                try
                {
                    String ret = m_Mapping.Get(Index);
                    // When the mapping gives empty text, the index is used instead: index 7 gives
                    // "7", while 0 or -1 give empty.
                    if (ret.Length > 0)
                    {
                        return ret;
                    }
                    else
                    {
                        if (Index <= 0)
                        {
                            return String.Empty;
                        }
                        else
                        {
                            return Index.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a null lookup result, is logged and Name falls back
                    // to empty.
                    Logging.Log.Exception( ex );
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Overrides ToString. Returns Name.
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            //Return Material name
            return Name;
        }

        /// <summary>
        /// Overrides Equals. Compares Name 
        /// </summary>
        public override Boolean Equals( Object obj )
        {
            Material mat = obj as Material;
            // mat is null when obj is not a Material, so such objects fall back to reference
            // equality.
            if ( mat is Material )
            {
                return Name.Equals( mat.Name, StringComparison.OrdinalIgnoreCase );
            }
            else
            {
                return base.Equals( obj );
            }
        }
        public override int GetHashCode()
        {
            // From the name ignoring case, as Equals compares, so equal materials hash alike.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
        /// <summary>
        /// Sorting uses Index, not Name; a non-Material argument throws.
        /// </summary>
        Int32 IComparable.CompareTo( Object obj )
        {
            if ( obj is Material )
            {
                Material m = (Material)obj;
                return this.Index.CompareTo(m.Index);
            }
            else
            {
                throw new Exception( "Object is not a Material" );
            }
        }
    }
}
