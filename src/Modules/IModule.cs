using System;
using Installer.Common;

namespace Installer.Modules
{
    /// <summary>
    /// One kind of module of a package: its items, what it shows of them and how it installs them.
    /// </summary>
    public interface IModule : ISerializable
    {
        int Count { get; }

        /// <summary>
        /// [Module.eDescription.folder][0] is the one-line summary, [Module.eDescription.filename]
        /// holds one entry per item.
        /// </summary>
        string[][] Description { get; }
        string[] Targets { get; }

        bool[] Selection(bool includeDemoFiles);
        bool Install(bool silent, string folder, string expressBin, string expressDb, string captureBin, string totalAgilityBin, TextSerializer writer, bool[] selected, bool disableWorkflowsAndTasks, out string[] warnings, out Tuple<string, string>[] postInstallers);
    }

    public static class Module
    {
        public static class eDescription
        {
            public const int folder = 0;
            public const int filename = 1;
        }
    }
}
