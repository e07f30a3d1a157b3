// Stand-in for the chart platform: the attribute that links an indicator to its help page.
namespace OFT.Attributes
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public class HelpLinkAttribute : Attribute
    {
        public HelpLinkAttribute(string url) { Url = url; }

        public string Url { get; }
    }
}
