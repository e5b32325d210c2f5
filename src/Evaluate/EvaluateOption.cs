namespace CreateInstaller.Common
{
    /// <summary>
    /// One entry of an evaluation menu: the code that a text refers to it by, and its label, whose
    /// menu levels ">:>" separates. A menu command or separator has no code.
    /// </summary>
    public class EvaluateOption
    {
        public readonly string Code;
        public readonly string Label;

        public EvaluateOption(string code, string label)
        {
            Code = code;
            Label = label;
        }
    }

    public enum OptionValueMode
    {
        ValidateParameters,
        Evaluate,
    }
}
