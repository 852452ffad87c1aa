using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    public class SubscriptionData : EventArgs
    {
        public string[] Values { get; private set; }
        public string Link { get; private set; }
        public int Count { get; private set; }

        public SubscriptionData(string link, string value)
        {
            Link = link;
            // For a null or empty value, Values stays null and Count is 0.
            // Trailing separators are trimmed first: "a;b;;" gives ["a","b"].
            if (!String.IsNullOrEmpty(value))
            {
                string temp = value.TrimEnd(new char[] { ';' });
                 Values = temp.Split(new char[] { ';' });
                Count = Values.Length;
            }
        }
    }
}
