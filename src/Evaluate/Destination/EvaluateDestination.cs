/*
 * Handles a destination-path field for the text evaluator. It supplies the label "Destination",
 * builds its option menu once and maps its own path codes to system folders. Evaluate stores the
 * user and computer names as preview settings, builds and caches the menu on its first call, then
 * passes control to the base Evaluate. OptionValue tries the base class first and handles only the
 * codes the base rejects.
 */
using System;
using System.Collections.Generic;
using CreateInstaller.Common;
using System.IO;

namespace Installer.Evaluate.Destination
{
	public class EvaluateDestination : EvaluateText
	{
        /// <summary>
        /// This stays null until the first Evaluate call, so Options returns null before then.
        /// </summary>
        private EvaluateOption[] m_EvaluateOptions = null;

        //
        // PRIVATE INTERFACE
        //

		internal override string Label()
		{
			return "Destination";
		}

        internal override EvaluateOption[] Options()
        {
            return m_EvaluateOptions;
        }

        //
        // PUBLIC INTERFACE
        //

		public EvaluateDestination(string[] normalized = null, Syntax syntax = Syntax.WindowsPath)
		    : base(normalized, syntax)
		{
		}

        public string Evaluate(string userName, string computerName)
        {
            SaveStandardPreviewSettings(userName, computerName);
            if (Options() == null)
                m_EvaluateOptions = FinalizeMenu(EvaluateOptions(), new Dictionary<Guid, string>());

            return Evaluate();
        }

        private EvaluateOption[] EvaluateOptions()
        {
            // The array order is the menu order; OptionSeparator is used twice to split it into
            // groups.
            return new EvaluateOption[]
            {
				OptionClear,
				OptionSeparator,
				OptionLevelSeparator,
				OptionMyText,
				OptionSeparator,
				OptionPathApplicationData,
				OptionPathCDorreNia,
				OptionPathDorreNiaFolderScan,
				OptionPathDesktop,
				OptionPathDesktopDorreNia,
				OptionPathCDropBoxInstallers,
				OptionPathDocuments,
				OptionPathKofaxExpressBin,
				OptionPathKofaxExpressProgramData,
				OptionPathProgramFiles
			};
        }

        internal override string OptionValue(string[] parameters, OptionValueMode mode)
		{
			try
			{
				return base.OptionValue(parameters, mode);
			}
			catch(CreateInstaller.Common.Exceptions.NotAStandardOptionException)
			{
				switch(mode)
				{
					case OptionValueMode.ValidateParameters:
                        // Every code falls to default, so each one is checked by
                        // ValidateParametersNone.
                        switch (parameters[0])
                        {
                            default:
                                ValidateParametersNone(parameters);
                                break;
                        }

						break;

					case OptionValueMode.Evaluate:
                        // A code not listed here yields null. FPDC, for example, resolves to the
                        // desktop folder plus "DorreNia".
                        switch (parameters[0])
                        {
				            // CommonApplicationData is the all-users data folder, not the per-user
				            // one; FPKD below appends a Kofax Express subfolder to the same root.
				            case "FPAD": return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				            case "FPDt": return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
				            case "FPDC": return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DorreNia");
				            case "FPDc": return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				            case "FPKB": return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Kofax\\Kofax Express\\bin");
				            case "FPKD": return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Kofax\\Kofax Express");
				            case "FPPF": return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
	                    }

						break;
				}
			}

			// Returned after validation and for evaluation codes that are not listed above.
			return null;
		}
	}
}
