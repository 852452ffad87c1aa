using System.Linq;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
    /// <summary>
    /// Key and value pair taken from one event message; set only in the constructor.
    /// </summary>
    class HtmlEventData
    {
       
        public string Key
        {
            get;
            private set;
        }

       
        public object Value
        {
            get;
            private set;
        }

        /// <summary>
        /// Container for data received from events.
        /// </summary>
        /// <param name="key">Name of the parameter.</param>
        /// <param name="value">Value of the parameter.</param>
        public HtmlEventData(string key, object value)
        {
            this.Key = key;
            this.Value = value;
        }

        public override string ToString()
        {
            // Throws NullReferenceException when Value is null.
            return this.Value.ToString();
        }
    }
}
