/*
 * Pairs a subscription URL with the handler to call for it; Group stays null until
 * SetSubscriptionGroup assigns it after construction.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
    class HttpEventSubscription
    {
        public HttpEventSubscription(string url, HtmlEventHandler handler)
        {
            Handler = handler;
            Url = url;
        }

        public string Url { get;  private set; }
        public string Group { get; private set; }
        internal HtmlEventHandler Handler { get; private set; }

        internal void SetSubscriptionGroup(string group)
        {
            Group = group;
        }
    }

}
