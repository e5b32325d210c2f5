using System;

namespace CreateInstaller.Common.Exceptions
{
    /// <summary>
    /// Thrown by EvaluateText.OptionValue for a code that is none of its standard options, so that
    /// a derived evaluator can handle its own codes.
    /// </summary>
    public class NotAStandardOptionException : Exception
    {
        public NotAStandardOptionException(string code)
            : base("Not a standard option: " + code)
        {
        }
    }
}
