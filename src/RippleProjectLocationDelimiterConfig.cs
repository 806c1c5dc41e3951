/*
 * Carries the settings for a location-delimiter operation through IRippleConfig; the constructor
 * seeds only the backup extension and the current delimiters.
 */
using System;
using System.Collections.Generic;
using AldaVio.ProjectFile.DAL;

namespace AldaVio.ODA
{
    public class RippleProjectLocationDelimiterConfig: IRippleConfig
    {
        public RippleProjectLocationDelimiterConfig()
        {
            // Defaults: backups use the .~BAK extension, location parts use a period and elevation
            // slots a hyphen.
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
        /// <summary>
        /// The New delimiters have no default, so they stay null until a caller assigns them.
        /// </summary>
        public string NewLocationDelimiter { get; set; }
        public string NewElevationSlotDelimiter{ get; set; }

        public string ProjectPath { get; set; }
        /// <summary>
        /// The constructor does not create this list, so it is null until assigned.
        /// </summary>
        public List<string> IgnoreList { get; set; }
    }
}
