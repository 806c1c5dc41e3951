/*
 * Declares the settings a location operation needs: the location and drawing collections, string
 * and integer progress reporters, the backup extension, current and New delimiters, project path
 * and ignore list.
 */
using System;
using System.Collections.Generic;
using AldaVio.ProjectFile.DAL;

namespace AldaVio.ODA
{
    public interface IRippleConfig
    {
        LocationsCollection TheLocationsCollection { get; set; }
        DrawingsCollection TheDrawingsCollection { get; set; }

        IProgress<string> UIMessageHandler { get; set; }
        IProgress<int> UIProgressHandler { get; set; }

        string BackupExtension { get; set; }
        string LocationDelimiter { get; set; }
        string ElevationSlotDelimiter { get; set; }
        /// <summary>
        /// The New pair sits beside the current pair; neither shown implementation gives it a
        /// default.
        /// </summary>
        string NewLocationDelimiter { get; set; }
        string NewElevationSlotDelimiter { get; set; }

        string ProjectPath { get; set; }
        List<string> IgnoreList { get; set; }
    }
}
