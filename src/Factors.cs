/*
 * A list of Factor objects that can be enumerated and printed as one comma-separated string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Internal;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    public class Factors : IEnumerable<Factor>
    {
        /// <summary>
        /// The setter is public, so callers may replace the list, and ToString and enumeration use
        /// whatever list is set at the time of the call.
        /// </summary>
        public List<Factor> Values { get; set; }

        internal Factors(PaintCommandProtocol pcp, int applicatorNumber, int materialNumber, string value)
        {
            Values = new List<Factor>();
            string[] factors = value.Substring(2, value.Length - 4).Split(',');
        }

        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();
            // The entries, separated by commas.
            for (int i = 0; i < Values.Count; i++)
            {
                // Each entry is appended through its own ToString, with a comma between entries
                // but not after the last, so three entries give "a,b,c" and an empty list gives an
                // empty string.
                buffer.Append(Values[i]);
                if (i != Values.Count - 1)
                {
                    buffer.Append(",");
                }
            }
            return buffer.ToString();
        }

        #region [IEnumerable Members]
        IEnumerator<Factor> IEnumerable<Factor>.GetEnumerator()
        {
            return Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Values.GetEnumerator();
        }
        #endregion
    }
}
