/*
 * Settings for a signal-type operation: signal type and drawing collections, progress reporters,
 * backup extension, project path and ignore list, with no delimiters and no IRippleConfig.
 */
using System;
using System.Collections.Generic;
using AldaVio.ProjectFile.DAL;

namespace AldaVio.ODA
{
    public class RippleProjectSignalTypesConfig
    {
        public RippleProjectSignalTypesConfig()
        {
            BackupExtension = ".~BAK";
            // IgnoreTextColor starts false; the collections, reporters, path and ignore list stay
            // null until set.
            IgnoreTextColor = false;
        }

        public ProjectSignalTypesCollection TheSignalTypesCollection { get; set; }
        public DrawingsCollection TheDrawingsCollection { get; set; }

        public bool IgnoreTextColor { get; set; }
        public IProgress<string> UIMessageHandler { get; set; }
        public IProgress<int> UIProgressHandler { get; set; }

        public string BackupExtension { get; set; }

        public string ProjectPath { get; set; }
        public List<string> IgnoreList { get; set; }
    }
}
