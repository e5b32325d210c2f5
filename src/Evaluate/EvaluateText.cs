/*
 * Base class for texts stored as a list of normalized parts. Subclasses supply Label, the menu
 * from Options, and overrides of OptionValue for their own codes, which fall back to this class
 * for the standard codes; any code nobody handles throws NotAStandardOptionException. Evaluate
 * validates and then resolves each "{CODE,...}" part and joins all parts as a path. The user and
 * computer values stay empty until SaveStandardPreviewSettings is called, so it should precede
 * Evaluate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Installer.Properties;

namespace CreateInstaller.Common
{
    /// <summary>
    /// Evaluates a text stored as its normalized parts: each part is literal text, or an option
    /// reference written "{CODE}" or "{CODE,parameter,...}", which is replaced by that option's
    /// value. An option whose value is null makes the whole result null.
    /// </summary>
    public abstract class EvaluateText
    {
        public enum Syntax
        {
            WindowsPath,
        }

        /// <summary>
        /// Never null after construction; each element is either literal text or one brace-wrapped
        /// reference.
        /// </summary>
        private readonly string[] m_Normalized;
        private string m_UserName = string.Empty;
        private string m_ComputerName = string.Empty;

        /// <summary>
        /// The clear, separator and level-separator entries have no code, so FinalizeMenu gives
        /// them no id.
        /// </summary>
        internal static readonly EvaluateOption OptionClear = new EvaluateOption(null, Resources.Evaluate_Menu_00001_Clear);
        internal static readonly EvaluateOption OptionSeparator = new EvaluateOption(null, "-");
        internal static readonly EvaluateOption OptionLevelSeparator = new EvaluateOption(null, Resources.Evaluate_Menu_00002_LevelSeparator);
        internal static readonly EvaluateOption OptionMyText = new EvaluateOption("TXT", Resources.Evaluate_Menu_00003_MyText);
        internal static readonly EvaluateOption OptionPathApplicationData = new EvaluateOption("FPAD", Resources.Evaluate_Menu_0000D_Path + Resources.Evaluate_Menu_000D1_PathApplicationData);
        internal static readonly EvaluateOption OptionPathCDorreNia = new EvaluateOption("FPCD", Resources.Evaluate_Menu_0000D_Path + Resources.Evaluate_Menu_000D2_PathCCaptureBites);
        internal static readonly EvaluateOption OptionPathDorreNiaFolderScan = new EvaluateOption("FPFS", Resources.Evaluate_Menu_0000D_Path + Resources.Evaluate_Menu_000D3_PathCaptureBitesFolderScan);
        internal static readonly EvaluateOption OptionPathCDropBoxInstallers = new EvaluateOption("FPDI", Resources.Evaluate_Menu_0000D_Path + Resources.Evaluate_Menu_000D4_PathCDropBowInstallers);
        internal static readonly EvaluateOption OptionPathDesktop = new EvaluateOption("FPDt", Resources.Evaluate_Menu_0000D_Path + Resources.Evaluate_Menu_000D5_PathDesktop);
        internal static readonly EvaluateOption OptionPathDesktopDorreNia = new EvaluateOption("FPDC", Resources.Evaluate_Menu_0000D_Path + Resources.Evaluate_Menu_000D6_PathDesktopCaptureBites);
        internal static readonly EvaluateOption OptionPathDocuments = new EvaluateOption("FPDc", Resources.Evaluate_Menu_0000D_Path + Resources.Evaluate_Menu_000D7_PathDocuments);
        internal static readonly EvaluateOption OptionPathKofaxExpressBin = new EvaluateOption("FPKB", Resources.Evaluate_Menu_0000D_Path + Resources.Evaluate_Menu_000D8_PathKofaxExpressBin);
        internal static readonly EvaluateOption OptionPathKofaxExpressProgramData = new EvaluateOption("FPKD", Resources.Evaluate_Menu_0000D_Path + Resources.Evaluate_Menu_000D9_PathKofaxExpressProgramData);
        internal static readonly EvaluateOption OptionPathProgramFiles = new EvaluateOption("FPPF", Resources.Evaluate_Menu_0000D_Path + Resources.Evaluate_Menu_000DA_PathProgramFiles);

        /// <summary>
        /// The syntax argument isn't stored or read; a null list gives no parts, and Evaluate then
        /// returns "".
        /// </summary>
        protected EvaluateText(string[] normalized, Syntax syntax)
        {
            // WindowsPath, the only syntax, joins the parts as a path.
            m_Normalized = normalized ?? new string[0];
        }

        internal abstract string Label();

        internal abstract EvaluateOption[] Options();

        /// <summary>
        /// The standard options: my text (its one parameter), the user name and the computer name.
        /// Validation returns null.
        /// </summary>
        internal virtual string OptionValue(string[] parameters, OptionValueMode mode)
        {
            // parameters[0] is the code; the rest are the text after it, split on commas.
            switch (parameters[0])
            {
                case "TXT":
                    if (OptionValueMode.ValidateParameters == mode && 2 != parameters.Length)
                        throw new Exception(Label() + ": option TXT takes one parameter.");
                    // "{TXT,abc}" gives "abc"; a text that contains a comma splits into extra
                    // parameters and fails validation.
                    return OptionValueMode.Evaluate == mode ? parameters[1] : null;

                case "SUN":
                case "SCN":
                    if (OptionValueMode.ValidateParameters == mode)
                    {
                        ValidateParametersNone(parameters);
                        return null;
                    }
                    // Both come from SaveStandardPreviewSettings, and are empty strings until it
                    // is called.
                    return "SUN" == parameters[0] ? m_UserName : m_ComputerName;
            }
            // Reached for any other code, so an override handles its own codes and defers the rest
            // to this method.
            throw new Exceptions.NotAStandardOptionException(parameters[0]);
        }

        internal void ValidateParametersNone(string[] parameters)
        {
            if (1 != parameters.Length)
                throw new Exception(Label() + ": option " + parameters[0] + " takes no parameters.");
        }

        /// <summary>
        /// The values of the user and computer options.
        /// </summary>
        internal void SaveStandardPreviewSettings(string userName, string computerName)
        {
            m_UserName = userName;
            m_ComputerName = computerName;
        }

        /// <summary>
        /// Gives every entry of the menu that has a code an id, recorded in menuIds, and returns
        /// the menu.
        /// </summary>
        internal EvaluateOption[] FinalizeMenu(EvaluateOption[] options, Dictionary<Guid, string> menuIds)
        {
            // New ids are made on each call, so ids from an earlier call map to nothing here; the
            // options are returned unchanged.
            foreach (EvaluateOption option in options.Where(option => null != option.Code))
                menuIds[Guid.NewGuid()] = option.Code;
            return options;
        }

        public string Evaluate()
        {
            List<string> parts = new List<string>();
            foreach (string part in m_Normalized)
            {
                string value = part;
                // Only a part wrapped in braces is a reference; any other part is kept as written.
                if (part.StartsWith("{") && part.EndsWith("}"))
                {
                    string[] parameters = part.Substring(1, part.Length - 2).Split(',');
                    // Validation runs first, so a wrong parameter count throws before any value is
                    // computed.
                    OptionValue(parameters, OptionValueMode.ValidateParameters);
                    value = OptionValue(parameters, OptionValueMode.Evaluate);
                    // One unresolved option makes the whole text null rather than a partial path.
                    if (null == value)
                        return null;
                }
                parts.Add(value);
            }

            // ["C:\Data", "{SUN}", "in"] with user "ann" gives "C:\Data\ann\in"; a later rooted
            // part replaces everything before it, and "" parts are skipped.
            return parts.Aggregate(string.Empty, Path.Combine);
        }
    }
}
