/*
 * Carries the settings for a locations operation through IRippleConfig, matching
 * RippleProjectLocationDelimiterConfig member for member, defaults included.
 */
using System;
using System.Collections.Generic;
using AldaVio.ProjectFile.DAL;

namespace AldaVio.ODA
{
    public class RippleProjectLocationsConfig: IRippleConfig
    {
        public RippleProjectLocationsConfig()
        {
            // Only the backup extension and the two current delimiters get values here.
            BackupExtension = ".~BAK";
            LocationDelimiter = ".";
            ElevationSlotDelimiter = "-";
        }

        public LocationsCollection TheLocationsCollection { get; set; }
        public DrawingsCollection TheDrawingsCollection { get; set; }

        public IProgress<string> UIMessageHandler { get; set; }
        public IProgress<int> UIProgressHandler { get; set; }

        public string BackupExtension { get; set; }
        public string LocationDelimiter{ get; set; }
        public string ElevationSlotDelimiter{ get; set; }
        public string NewLocationDelimiter { get; set; }
        /// <summary>
        /// The New delimiters, collections, reporters, path and ignore list all start null.
        /// </summary>
        public string NewElevationSlotDelimiter{ get; set; }

        public string ProjectPath { get; set; }
        public List<string> IgnoreList { get; set; }
    }
}
