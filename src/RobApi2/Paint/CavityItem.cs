/*
 * Wraps one parsed controller resource as a cavity item and reads its properties from the resource
 * on every access, so each getter shows the resource as it stands. Numeric properties fall back to
 * -1 when the resource lacks them, and text properties fall back to an empty string.
 */
using DRAVEVIO.Robotics.RobApi2.Parser;
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
    public class CavityItem
    {
        private Resource _resource;

        public CavityItem(Resource resource)
        {
            _resource = resource;
        }

               
        public int No
        {
            get
            {
                ResourceProperty property = _resource.GetResourceProperty("no");
                if (property != null)
                {
                    // int.Parse throws a FormatException for text that is not a whole number, such
                    // as "3a"; only a missing property gives -1.
                    return int.Parse(property.Value);
                }
                return -1;
            }
        }
        public string Name
        {
            get
            {
                ResourceProperty property = _resource.GetResourceProperty("name");
                if (property != null)
                {
                    return property.Value;
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Same rule as No: a missing material gives -1, and a non-numeric value makes the getter
        /// throw.
        /// </summary>
        public int Material
        {
            get
            {
                ResourceProperty property = _resource.GetResourceProperty("material");
                if (property != null)
                {
                    try
                    {
                        return int.Parse(property.Value);
                    }
                    catch
                    {
                        throw;
                    }
                }
                return -1;
            }
        }
        /// <summary>
        /// Same rule as No: a missing cleaned value gives -1, and a non-numeric value makes the
        /// getter throw.
        /// </summary>
        public int Cleaned 
        {
            get
            {
                ResourceProperty property = _resource.GetResourceProperty("cleaned");
                if (property != null)
                {
                    try
                    {
                        return int.Parse(property.Value);
                    }
                    catch
                    {
                        throw;
                    }
                }
                return -1;
            }
        }
        public string Sequence { 
            get
            {
                ResourceProperty property = _resource.GetResourceProperty("sequence");
                if (property != null)
                {
                    return property.Value;
                }
                return string.Empty;
            }
        }
               
        /// <summary>
        /// Reads every property again, so a malformed numeric property makes ToString throw as
        /// well.
        /// </summary>
        public override string ToString() 
        {
            return String.Format("item:[ no:{0}, name:{1}, material:{2}, cleaned:{3}, sequence:{4} ]",
                No, 
                Name,
                Material,
                Cleaned,
                Sequence);
        }
    }
}
