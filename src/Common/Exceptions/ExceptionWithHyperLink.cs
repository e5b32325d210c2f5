using System;

namespace Installer.Common.Exceptions
{
    /// <summary>
    /// An error whose message is shown together with a link, e.g. to a download page.
    /// </summary>
    public class ExceptionWithHyperLink : Exception
    {
        private readonly string m_LinkLabel;
        private readonly string m_Link;

        public ExceptionWithHyperLink(string message, string linkLabel, string link)
            : base(message)
        {
            m_LinkLabel = linkLabel;
            m_Link = link;
        }

        public string LinkLabel
        {
            get { return m_LinkLabel; }
        }

        public string Link
        {
            get { return m_Link; }
        }
    }
}
