/*
 * Settings for a systems operation, with the same backup and delimiter defaults as the location
 * configs, but a SystemsCollection, no New delimiter pair and no IRippleConfig.
 */
using System;
using System.Collections.Generic;
using AldaVio.ProjectFile.DAL;

namespace AldaVio.ODA
{
    public class RippleProjectSystemsConfig
    {
        public RippleProjectSystemsConfig()
        {
            // Only the backup extension and the two delimiters are set here; every other member
            // stays null until assigned.
            BackupExtension = ".~BAK";
            LocationDelimiter = ".";
            ElevationSlotDelimiter = "-";
        }

        public SystemsCollection TheSystemsCollection { get; set; }
        public DrawingsCollection TheDrawingsCollection { get; set; }

        public IProgress<string> UIMessageHandler { get; set; }
        public IProgress<int> UIProgressHandler { get; set; }

        public string BackupExtension { get; set; }
        public string LocationDelimiter{ get; set; }
        public string ElevationSlotDelimiter{ get; set; }

        public string ProjectPath { get; set; }
        public List<string> IgnoreList { get; set; }
    }
}
