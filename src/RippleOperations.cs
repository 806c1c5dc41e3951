/*
 * Applies bulk edits to a project's DWG drawings through the Teigha database API: it rewrites
 * delimiters inside Location attributes, renames location panels, sets color and line type on
 * signal-type layers, and updates system attributes on block references. Each public Ripple method
 * initializes the library and starts one task per drawing, then waits for all of them. It then
 * reruns each drawing listed in RetryList once, restoring it first from a backup that the same
 * call wrote. The tasks share the host services object, the static sync lock and the two path
 * lists, and they read, write, report progress and record retries under that lock. Every task's
 * results are flattened into one list, which ends with a timing entry.
 */
namespace AldaVio.ODA
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using ProjectFile.DAL;
    using Teigha.Core;
    using Teigha.TD;

    /// <summary>
    /// Holds the state that one run's worker tasks share with the calling method. RetryList and
    /// backupList are filled by the tasks and read by the caller only after Task.WaitAll has
    /// returned. progressMax is set before any task starts. Each public method clears backupList
    /// and fills both lists through the same fields. Two Ripple calls running at the same time on
    /// one instance would therefore read and write the same lists.
    /// </summary>
    public class RippleOperations
    {
        /// <summary>
        /// Holds the full paths of drawings whose read or save failed once. If a path is already
        /// present, a second failure reports FAIL instead of RETRY, which limits each drawing to
        /// one retry. No method here clears the list. Paths left by an earlier call on the same
        /// instance stay listed, are visited again by the next call's retry loop, and go straight
        /// to FAIL if they fail again.
        /// </summary>
        public List<string> RetryList = new List<string>();
        // The drawings that the running pass has backed up; only these are restored before a retry.
        private readonly List<string> backupList = new List<string>();
        /// <summary>
        /// Holds the highest zero-based progress index, which is the drawing count minus one. For 5
        /// drawings it is 4, and for an empty drawing collection it is -1. Three of the four public
        /// methods assign it before their tasks start, so a UI can read ProgressMax to size its
        /// bar.
        /// </summary>
        private int progressMax;
        /// <summary>
        /// This field is static, so the lock serializes work across every RippleOperations
        /// instance, not only this one. Drawing reads, drawing writes, UI message and progress
        /// reports, and every RetryList and backupList update from concurrent tasks take this lock.
        /// </summary>
        private static readonly object sync = new object();

        /// <summary>
        /// Exposes progressMax read-only. Each task reports a step of 1 through UIProgressHandler,
        /// and the caller's progress display is sized against this value.
        /// </summary>
        public int ProgressMax
        {
            get { return this.progressMax; }
        }

        /// <summary>
        /// Rewrites the location delimiter and the elevation/slot delimiter inside every
        /// model-space Location attribute across the project's drawings. It returns per-figure,
        /// per-save and per-failure entries, followed by a closing INFO entry. The library must be
        /// initialized before any task starts. It stays initialized through the retry loop, because
        /// retries call readFile and writeFile through the same hostApp.
        /// </summary>
        public IEnumerable<RippleOpReturnValue> RippleProjectLocationDelimiter(RippleProjectLocationDelimiterConfig settings)
        {
            // The stopwatch covers initialization, all first-pass tasks, the retries and shutdown.
            // Its elapsed time is formatted into the closing INFO entry.
            var sw = new Stopwatch();
            sw.Start();

            // These are all for the ODA memory management and services
            // The tick for low fragmentation doesn't work in the constructor.
            MemoryManager mm = MemoryManager.GetMemoryManager();
            // This transaction is keyed by the calling thread's managed id and is stopped only
            // after the retry loop, so it spans the whole run. Each task starts its own
            // transactions keyed by the id of the pool thread it runs on.
            MemoryTransaction mtr = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
            SystemServices s = new SystemServices();
            // One host services object is created for the whole run and passed to every task and
            // every retry. Multi-threaded mode is set on it here, before any task can call
            // readFile with it concurrently.
            ExHostAppServices hostApp = new ExHostAppServices();
            hostApp.disableOutput(true);
            hostApp.setMtMode(1);

            // This call has to come before the first task is started, because tasks begin calling
            // readFile as soon as they are scheduled. The matching odUninitialize runs only after
            // the retry loop has finished.
            TD_Db.odInitialize(s);
            // Emptied here so that a drawing saved during an earlier call on this instance does
            // not count as backed up in this call.
            this.backupList.Clear();
            // Worked example: a collection of 12 drawings gives a value of 11. The progress
            // handler gets one step per drawing that reaches the read stage, so the bar can stop
            // short of this value when drawings are ignored or missing.
            this.progressMax = settings.TheDrawingsCollection.Count - 1;

            var tasks = new Task<List<RippleOpReturnValue>>[settings.TheDrawingsCollection.Count];
            // Creates one task per drawing entry. The tasks array has the same indexes as
            // TheDrawingsCollection, so results are gathered in collection order after WaitAll,
            // whichever task finishes first.
            for (int i = 0; i < settings.TheDrawingsCollection.Count; i++)
            {
                var dp = settings.TheDrawingsCollection[i];
                // Relative paths are resolved against ProjectPath at this point, so the tasks,
                // RetryList and backupList all work with full paths. IgnoreList is compared with
                // Contains against this full path, so an ignore entry matches only when it is the
                // same full path string.
                string fileName = RelativeDrawingPathHelpers.GetFullPathFromRelPath(settings.ProjectPath, dp.DrawingPath);
                tasks[i] = RippleLocationDelimiterToOneDrawing(settings, fileName, hostApp);
            }

            // Blocks until every first-pass task has ended. A task can throw an exception it does
            // not catch, such as anything other than OdError from readFile, or any error during
            // the attribute walk. In that case WaitAll throws an AggregateException, and this
            // method leaves through it before the retry loop and the shutdown calls run.
            Task.WaitAll(tasks);

            var returnList = new List<RippleOpReturnValue>();

            // Results are flattened task by task. Within one task they keep the order in which
            // that task appended them: screening or read outcome first, then figure updates, then
            // the save outcome.
            foreach (var task in tasks)
            {
                foreach (var result in task.Result)
                {
                    returnList.Add(result);
                }
            }

            // Runs after all first-pass tasks are done and handles one drawing at a time, because
            // each retry task is awaited through .Result before the next one starts. If a retried
            // drawing fails again, its path is already in RetryList, so it reports FAIL instead of
            // queuing another retry.
            foreach (string fileName in this.RetryList)
            {
                // A retry needs a backup file next to the drawing, named with BackupExtension
                // appended to the full path. A drawing whose read failed never got a backup in
                // this call. It is retried only if a backup left by an earlier run exists, and
                // otherwise it ends with this RETRY entry saying no retry was made.
                string backupFileName = fileName + settings.BackupExtension;
                if (!File.Exists(backupFileName))
                {
                    returnList.Add(
                        new RippleOpReturnValue()
                            {
                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                FileName = Path.GetFileName(fileName), 
                                Message = "Unable to find back up file. No Retry."
                            });
                    continue;
                }
                // The drawing is restored from its backup before the retry only when this pass
                // made that backup, so the retry starts from the content as it was before the
                // failed save. An older backup would discard later edits, so it is not restored.
                if (this.backupList.Contains(fileName))
                {
                    // The overwrite flag lets the copy replace the drawing in place. If the copy
                    // throws, the exception leaves this method, and the remaining retries and the
                    // shutdown calls do not run. If a backup exists but is not in backupList, the
                    // retry below runs against the drawing as it currently is on disk.
                    File.Copy(backupFileName, fileName, true);
                }
                // The retry reuses the same hostApp while the library is still initialized. It
                // goes through the full screening again, so an extension, missing-file or
                // IgnoreList outcome is reported again instead of being bypassed.
                var retryTask = RippleLocationDelimiterToOneDrawing(settings, fileName, hostApp);
                foreach (var result in retryTask.Result)
                {
                    returnList.Add(result);
                }
            }

            // Shutdown goes in this order: the calling thread's transaction, then all remaining
            // transactions, then the library. It has to come after the retry loop, because retries
            // still read and write drawings through the library.
            mm.StopTransaction(mtr);
            mm.StopAll();
            TD_Db.odUninitialize();

            sw.Stop();

            // The count is the number of drawings minus the number of IgnoreList entries. With 12
            // drawings and 2 ignored paths, the entry reads "Scanned 10 drawings in
            // 00:00:41.2000000". Non-DWG entries and missing files are still counted as scanned.
            returnList.Add(
                new RippleOpReturnValue()
                    {
                        ActionStatus = RippleOpReturnValue.Statuses.INFO, 
                        Message =
                            string.Format(
                                "Scanned {0} drawings in {1}", 
                                settings.TheDrawingsCollection.Count - settings.IgnoreList.Count, 
                                sw.Elapsed.ToString())
                    });

            return returnList;
        }

        /// <summary>
        /// Starts a task that handles one drawing and builds its own result list. The task screens
        /// the path, reads the drawing under the lock, and rewrites every model-space Location
        /// attribute that contains the location delimiter past its first character. If anything
        /// changed, it backs up and saves the file. A first read or save failure adds the path to
        /// RetryList so that the caller can try once more.
        /// </summary>
        private Task<List<RippleOpReturnValue>> RippleLocationDelimiterToOneDrawing(RippleProjectLocationDelimiterConfig settings, 
                                                                               string fileName, 
                                                                               ExHostAppServices hostApp)
        {
            return Task.Factory.StartNew(
                () =>
                    {
                        // Each outcome goes into this task-local list, so tasks never share a
                        // result list and need no lock to append to it. The three screening checks
                        // run in a fixed order: a missing folder entry reports IGNORE because of
                        // the extension check, and a missing file that is also on IgnoreList
                        // reports FAIL because File.Exists is checked before IgnoreList.
                        var returnList = new List<RippleOpReturnValue>();
                        // If it's a subfolder then we want to just go onto the next.
                        if (!Path.GetExtension(fileName).Equals(".dwg", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The extension test ignores case, so "PLAN.DWG" passes while ".dwgx",
                            // ".dxf" or an entry with no extension is ignored. These early returns
                            // happen before any transaction is started, so they need no cleanup.
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.IGNORE, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "Ignoring - it is not a dwg drawing"
                                    });
                            return returnList;
                        }

                        // If we can't find it then we want to skip it
                        if (!File.Exists(fileName))
                        {
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "File not found"
                                    });
                            return returnList;
                        }

                        // If the file is in use, we want to skip it
                        if (settings.IgnoreList.Contains(fileName))
                        {
                            // IgnoreList is compared against the resolved full path using the
                            // list's own Contains. A drawing named there by a relative path or a
                            // different spelling is not skipped by this check.
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.IGNORE, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "Ignoring - it is open"
                                    });
                            return returnList;
                        }

                        // These are all for the ODA memory management and services
                        // The tick for low fragmentation doesn't work in the constructor.
                        MemoryManager mm = MemoryManager.GetMemoryManager();
                        // This task's transaction is keyed by its own pool thread id. It is
                        // stopped on the null-database exit and again at the very end, so the
                        // screening exits above need no matching stop.
                        MemoryTransaction mtr = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);

                        // This flag decides whether the drawing is backed up and written. It stays
                        // false when no Location was rewritten, so untouched drawings keep their
                        // file and get no backup.
                        bool saveMe = false;

                        OdDbDatabase pDb = null;

                        // The Scanning message, the progress step and readFile all run under the
                        // shared lock, so only one task reads a drawing at a time. The attribute
                        // walk that follows runs outside the lock, in parallel with other tasks.
                        lock (sync)
                        {
                            if (settings.UIMessageHandler != null)
                            {
                                settings.UIMessageHandler.Report(string.Format("Scanning: {0}", fileName));

                            }

                            if (settings.UIProgressHandler != null)
                            {
                                // Counts one step for each drawing that reaches the read stage,
                                // whether or not the read then succeeds. Drawings ignored by the
                                // checks above never report a step.
                                settings.UIProgressHandler.Report(1);
                            }
                            // We want to read the file and keep it open until we're done because we need
                            // all of the blockReferences for later
                            try
                            {
                                // If readFile throws an exception other than OdError, that
                                // exception escapes the lock and faults the task, with no RETRY
                                // entry and no RetryList change.
                                pDb = hostApp.readFile(fileName);
                            }
                            catch (OdError ex)
                            {
                                // One retry only on fail
                                if (!this.RetryList.Contains(fileName))
                                {
                                    // This runs inside the lock taken above, so the RetryList
                                    // check and add cannot interleave with another task's retry
                                    // bookkeeping.
                                    this.RetryList.Add(fileName);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Opening - Adding to retry list", 
                                                ExtraInfo = ex.description()
                                            });
                                }
                                else
                                {
                                    // Reached on the retry pass, or when an earlier call on this
                                    // instance already listed the path. The drawing's read then
                                    // ends as a plain FAIL.
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Opening", 
                                                ExtraInfo = ex.description()
                                            });
                                }
                            }
                        }

                        // Reached after any caught read error, and also when readFile returns null
                        // without throwing. After a caught error the drawing therefore gets two
                        // entries: the RETRY or FAIL from the catch, then this FAIL.
                        if (pDb == null)
                        {
                            // The outer transaction is stopped before returning, because this path
                            // never reaches the stop at the end of the task.
                            mm.StopTransaction(mtr);
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "DWG file does not exist or is incorrect", 
                                        ExtraInfo = "Null pDB"
                                    });
                            return returnList;
                        }

                        // Counts rewritten Location attributes in this drawing. Any non-zero value
                        // triggers the backup and save below.
                        var updatedAnyLocations = 0;

                        // Open the block table
                        MemoryTransaction mtrdblt = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                        // Transactions nest in this order: block table, table iteration,
                        // model-space record, entity, attribute. They are stopped innermost first,
                        // and the outer two are stopped only after the whole table walk.
                        OdDbBlockTable blockTable = (OdDbBlockTable)pDb.getBlockTableId().safeOpenObject();

                        // Open the model space record
                        MemoryTransaction mtrdbbt = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                        OdDbSymbolTableIterator i = blockTable.newIterator();
                        for (i.start(); !i.done(); i.step())
                        {
                            OdDbBlockTableRecord blockTableRecord = (OdDbBlockTableRecord)i.getRecordId().safeOpenObject();

                            // A record is walked when it is a layout and its lowercased name
                            // contains "model". The usual model-space record matches, and any
                            // other layout record whose name contains "model" in any case is
                            // walked as well.
                            if (blockTableRecord != null && blockTableRecord.isLayout()
                                && blockTableRecord.getName().ToLower().Contains("model"))
                            {
                                MemoryTransaction mtrdbbtr =
                                    MemoryManager.GetMemoryManager().StartTransaction(Thread.CurrentThread.ManagedThreadId);
                                OdDbObjectIterator j = blockTableRecord.newIterator();
                                while (!j.done())
                                {
                                    MemoryTransaction mtrdbbtrovcp =
                                        MemoryManager.GetMemoryManager().StartTransaction(Thread.CurrentThread.ManagedThreadId);
                                    // Every entity in the record is opened. Entities that the cast
                                    // does not turn into a block reference are skipped, and
                                    // j.step() is reached either way, so the loop always advances.
                                    OdDbBlockReference pEnt = OdDbBlockReference.cast(j.objectId().safeOpenObject());
                                    if (pEnt != null)
                                    {
                                        // We found a block reference so lets try to use it to get the LOCATION
                                        MemoryTransaction mtrdbbtrovcpov =
                                            MemoryManager.GetMemoryManager().StartTransaction(Thread.CurrentThread.ManagedThreadId);

                                        // A figure without a Location attribute is left unchanged,
                                        // and its attribute transaction is stopped on that branch,
                                        // so both branches close it.
                                        OdDbAttribute locationAttribute = FindODAObjects.FindAttributeByTag(pEnt, "Location");
                                        if (locationAttribute == null)
                                        {
                                            mm.StopTransaction(mtrdbbtrovcpov);
                                        }
                                        else
                                        {
                                            string fullLocationFromFigure = locationAttribute.textString();

                                            string autoPanel = null;
                                            string autoElevAndSlot = null;

                                            // The value splits at the last location delimiter, so
                                            // the panel part keeps any earlier delimiters. A value
                                            // with no delimiter (index -1), or with one only at
                                            // index 0, is left alone and counts no update.
                                            // Substring(last + 1) skips exactly one character, so
                                            // the split is exact for a single-character delimiter.
                                            int lastLocationDelimiter = fullLocationFromFigure.LastIndexOf(settings.LocationDelimiter);
                                            if (lastLocationDelimiter > 0)
                                            {
                                                autoPanel = fullLocationFromFigure.Substring(0, lastLocationDelimiter);
                                                autoElevAndSlot = fullLocationFromFigure.Substring(lastLocationDelimiter + 1);

                                                // Each delimiter falls back to the old one when no
                                                // new one is configured.
                                                string delims = string.IsNullOrEmpty(settings.NewLocationDelimiter)
                                                                    ? settings.LocationDelimiter
                                                                    : settings.NewLocationDelimiter;

                                                // Worked example: LocationDelimiter "-",
                                                // NewLocationDelimiter "/", ElevationSlotDelimiter
                                                // "." and NewElevationSlotDelimiter ":". The value
                                                // "LCP-A1-3.2" splits into "LCP-A1" and "3.2", which
                                                // become "LCP/A1" and "3:2", and the written value
                                                // is "LCP/A1/3:2". If both new delimiters are empty,
                                                // the value is rebuilt unchanged but is still
                                                // counted, so the drawing is still saved.
                                                autoPanel = autoPanel.Replace(settings.LocationDelimiter, delims);
                                                autoElevAndSlot = autoElevAndSlot.Replace(
                                                    settings.ElevationSlotDelimiter,
                                                    string.IsNullOrEmpty(settings.NewElevationSlotDelimiter)
                                                        ? settings.ElevationSlotDelimiter
                                                        : settings.NewElevationSlotDelimiter);
                                                string newQualifiedLocation = string.Format("{0}{1}{2}", autoPanel, delims, autoElevAndSlot);
                                                // The message below reads textString() after this
                                                // set, so the OK entry shows the old value first and
                                                // the value actually written second.
                                                locationAttribute.setTextString(newQualifiedLocation);

                                                // FigureHandle uses a null-conditional call, so it
                                                // is null when handle() returns null instead of
                                                // throwing.
                                                returnList.Add(
                                                    new RippleOpReturnValue()
                                                        {
                                                            ActionStatus = RippleOpReturnValue.Statuses.OK, 
                                                            FileName = Path.GetFileName(fileName), 
                                                            Message =
                                                                string.Format(
                                                                    "Found and updated {0} to {1}", 
                                                                    fullLocationFromFigure, 
                                                                    locationAttribute.textString()), 
                                                            FigureHandle = pEnt.handle()?.ToString()
                                                        });

                                                updatedAnyLocations++;
                                            }

                                            mm.StopTransaction(mtrdbbtrovcpov);
                                        }
                                    }

                                    // The entity transaction is stopped before j.step(), so each
                                    // entity's transaction is closed before the iterator moves to
                                    // the next object.
                                    mm.StopTransaction(mtrdbbtrovcp);
                                    j.step();
                                }

                                mm.StopTransaction(mtrdbbtr);
                            }
                        }

                        mm.StopTransaction(mtrdbbt);
                        mm.StopTransaction(mtrdblt);

                        // A single rewritten Location is enough to save the drawing. A drawing
                        // with none is neither backed up nor written and gets no save entry, only
                        // its per-figure entries, which is none.
                        if (updatedAnyLocations != 0)
                        {
                            saveMe = true;
                        }

                        if (saveMe)
                        {
                            // The backup is copied from the file on disk before writeFile
                            // overwrites it, so the backup holds the content from before this
                            // task's edits. The copy runs outside the lock. The backupList update
                            // and writeFile run inside it, so only one drawing is written at a
                            // time.
                            MemoryTransaction mtrBackup = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                            try
                            {
                                File.Copy(pDb.getFilename(), pDb.getFilename() + settings.BackupExtension, true);
                                lock (sync)
                                {
                                    // The path is added before writeFile runs. A drawing whose
                                    // write then fails is already marked as backed up, so the
                                    // retry loop restores it from this copy before retrying. If
                                    // File.Copy itself throws, this line is never reached and no
                                    // restore happens.
                                    this.backupList.Add(fileName);
                                    if (settings.UIMessageHandler != null)
                                    {
                                        settings.UIMessageHandler.Report(string.Format("Saving: {0}", fileName));
                                    }

                                    // Writes back to the same path, in the DWG version the drawing
                                    // was originally read in.
                                    pDb.writeFile(pDb.getFilename(), SaveType.kDwg, pDb.originalFileVersion(), true);
                                }
                                // FileInfo is read after the write, so the reported size is the
                                // size of the newly saved drawing.
                                var fi = new FileInfo(pDb.getFilename());
                                returnList.Add(
                                    new RippleOpReturnValue()
                                        {
                                            ActionStatus = RippleOpReturnValue.Statuses.OK, 
                                            FileName = Path.GetFileName(fileName), 
                                            Message = "Successfully Saved", 
                                            ExtraInfo =
                                                string.Format(
                                                    "File size = {0} - Created backup at: {1}", 
                                                    fi.Length, 
                                                    pDb.getFilename() + settings.BackupExtension)
                                        });
                            }
                            catch (OdError ex)
                            {
                                // The lock statement takes the following if/else as its body, so
                                // the RetryList check and add happen while holding sync. OdError
                                // and any other exception are handled the same way; only the
                                // ExtraInfo source differs, description() here and Message below.
                                lock (sync)
                                if (!this.RetryList.Contains(fileName))
                                {
                                    this.RetryList.Add(fileName);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Saving - Added to retry list", 
                                                ExtraInfo = ex.description()
                                            });
                                }
                                else
                                {
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Saving", 
                                                ExtraInfo = ex.description()
                                            });
                                }
                            }
                            catch (Exception ex)
                            {
                                // The general catch also covers failures of File.Copy and
                                // FileInfo, such as a locked or read-only file, and sends them
                                // through the same one-retry rule as library save errors.
                                lock (sync)
                                if (!this.RetryList.Contains(fileName))
                                {
                                    this.RetryList.Add(fileName);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Saving - Added to retry list", 
                                                ExtraInfo = ex.Message
                                            });
                                }
                                else
                                {
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Saving", 
                                                ExtraInfo = ex.Message
                                            });
                                }
                            }
                            finally
                            {
                                // Runs whether the save succeeded or threw, so the backup
                                // transaction is always stopped before the task's outer
                                // transaction.
                                mm.StopTransaction(mtrBackup);
                            }
                        }

                        // Stopping the outer transaction is the last library step for this
                        // drawing. The database was opened outside any lock, and this is where the
                        // task ends its use of it.
                        mm.StopTransaction(mtr);

                        return returnList;
                    });
        }









        /// <summary>
        /// Renames location panels. For every drawing and every Locations entry, a Location
        /// attribute whose panel part equals OldQualifiedLocation gets QualifiedLocation in its
        /// place, and the elevation and slot part is kept. The run follows the same initialize,
        /// fan-out, wait, retry and shutdown sequence as RippleProjectLocationDelimiter, with its
        /// own config type.
        /// </summary>
        public IEnumerable<RippleOpReturnValue> RippleProjectLocations(RippleProjectLocationsConfig settings)
        {
            var sw = new Stopwatch();
            sw.Start();

            // These are all for the ODA memory management and services
            // The tick for low fragmentation doesn't work in the constructor.
            MemoryManager mm = MemoryManager.GetMemoryManager();
            MemoryTransaction mtr = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
            SystemServices s = new SystemServices();
            ExHostAppServices hostApp = new ExHostAppServices();
            hostApp.disableOutput(true);
            hostApp.setMtMode(1);

            TD_Db.odInitialize(s);
            this.backupList.Clear();
            this.progressMax = settings.TheDrawingsCollection.Count - 1;

            // Tasks are created for every entry, including ones that will be ignored. Each task
            // does its own screening and reports its own IGNORE or FAIL.
            var tasks = new Task<List<RippleOpReturnValue>>[settings.TheDrawingsCollection.Count];
            for (int i = 0; i < settings.TheDrawingsCollection.Count; i++)
            {
                var dp = settings.TheDrawingsCollection[i];
                string fileName = RelativeDrawingPathHelpers.GetFullPathFromRelPath(settings.ProjectPath, dp.DrawingPath);
                tasks[i] = RippleLocationsToOneDrawing(settings, fileName, hostApp);
            }

            Task.WaitAll(tasks);

            var returnList = new List<RippleOpReturnValue>();

            foreach (var task in tasks)
            {
                foreach (var result in task.Result)
                {
                    returnList.Add(result);
                }
            }

            // The same retry rule applies as in the delimiter run: a backup file must exist, and
            // it is copied back only when this call's task made it.
            foreach (string fileName in this.RetryList)
            {
                string backupFileName = fileName + settings.BackupExtension;
                if (!File.Exists(backupFileName))
                {
                    returnList.Add(
                        new RippleOpReturnValue()
                            {
                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                FileName = Path.GetFileName(fileName), 
                                Message = "Unable to find back up file. No Retry."
                            });
                    continue;
                }
                if (this.backupList.Contains(fileName))
                {
                    File.Copy(backupFileName, fileName, true);
                }
                // The retry applies the whole Locations collection again, starting from the
                // restored or current file, so entries that matched on the first pass are applied
                // once more to that content.
                var retryTask = RippleLocationsToOneDrawing(settings, fileName, hostApp);
                foreach (var result in retryTask.Result)
                {
                    returnList.Add(result);
                }
            }

            mm.StopTransaction(mtr);
            mm.StopAll();
            TD_Db.odUninitialize();

            sw.Stop();

            // The count uses this config's IgnoreList and TheDrawingsCollection in the same way as
            // the delimiter run. With 8 drawings and 1 ignored path it reports 7.
            returnList.Add(
                new RippleOpReturnValue()
                    {
                        ActionStatus = RippleOpReturnValue.Statuses.INFO, 
                        Message =
                            string.Format(
                                "Scanned {0} drawings in {1}", 
                                settings.TheDrawingsCollection.Count - settings.IgnoreList.Count, 
                                sw.Elapsed.ToString())
                    });

            return returnList;
        }

        /// <summary>
        /// Starts a task for one drawing. It applies every Locations entry in turn to the same open
        /// database, walking model space once per entry, and saves once at the end if any entry
        /// changed a figure. Screening, reading, retry bookkeeping and saving follow the same steps
        /// as the delimiter task.
        /// </summary>
        private Task<List<RippleOpReturnValue>> RippleLocationsToOneDrawing(RippleProjectLocationsConfig settings, 
                                                                               string fileName, 
                                                                               ExHostAppServices hostApp)
        {
            return Task.Factory.StartNew(
                () =>
                    {
                        var returnList = new List<RippleOpReturnValue>();
                        // If it's a subfolder then we want to just go onto the next.
                        if (!Path.GetExtension(fileName).Equals(".dwg", StringComparison.InvariantCultureIgnoreCase))
                        {
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.IGNORE, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "Ignoring - it is not a dwg drawing"
                                    });
                            return returnList;
                        }

                        // If we can't find it then we want to skip it
                        if (!File.Exists(fileName))
                        {
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "File not found"
                                    });
                            return returnList;
                        }

                        // If the file is in use, we want to skip it
                        if (settings.IgnoreList.Contains(fileName))
                        {
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.IGNORE, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "Ignoring - it is open"
                                    });
                            return returnList;
                        }

                        // These are all for the ODA memory management and services
                        // The tick for low fragmentation doesn't work in the constructor.
                        MemoryManager mm = MemoryManager.GetMemoryManager();
                        MemoryTransaction mtr = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);

                        bool saveMe = false;

                        OdDbDatabase pDb = null;

                        lock (sync)
                        {
                            if (settings.UIMessageHandler != null)
                            {
                                settings.UIMessageHandler.Report(string.Format("Scanning: {0}", fileName));
                            }

                            // As in the delimiter task, the progress step is reported here at read
                            // time under the lock, once per drawing that passes screening.
                            if (settings.UIProgressHandler != null)
                            {
                                settings.UIProgressHandler.Report(1);
                            }

                            // We want to read the file and keep it open until we're done because we need
                            // all of the blockReferences for later
                            try
                            {
                                pDb = hostApp.readFile(fileName);
                            }
                            catch (OdError ex)
                            {
                                // One retry only on fail
                                if (!this.RetryList.Contains(fileName))
                                {
                                    this.RetryList.Add(fileName);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Opening - Adding to retry list", 
                                                ExtraInfo = ex.description()
                                            });
                                }
                                else
                                {
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Opening", 
                                                ExtraInfo = ex.description()
                                            });
                                }
                            }
                        }

                        // A failed read produces two entries, the catch's RETRY or FAIL and this
                        // FAIL, and none of the Locations entries are tried against this drawing.
                        if (pDb == null)
                        {
                            mm.StopTransaction(mtr);
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "DWG file does not exist or is incorrect", 
                                        ExtraInfo = "Null pDB"
                                    });
                            return returnList;
                        }

                        // Entries are applied in collection order to the same database, so a later
                        // entry sees earlier rewrites. With the entries "LCP 1" to "LCP 2" and
                        // then "LCP 2" to "LCP 3", a figure reading "LCP 1-3" becomes "LCP 2-3"
                        // and then "LCP 3-3".
                        foreach (Locations loc in settings.TheLocationsCollection)
                        {
                            // Reset for each entry, so every entry gets its own NOTFOUND when it
                            // matches nothing in this drawing. Other entries can still cause the
                            // drawing to be saved.
                            var updatedAnyLocations = 0;

                            // This should be impossible because of a check about 20 levels up. But just in case
                            if (string.IsNullOrEmpty(loc.OldQualifiedLocation))
                            {
                                // An empty OldQualifiedLocation would make the Contains test below
                                // true for every Location value, so the entry is reported and
                                // skipped. This FAIL neither sets saveMe nor adds a NOTFOUND.
                                returnList.Add(new RippleOpReturnValue()
                                        {
                                            ActionStatus = RippleOpReturnValue.Statuses.FAIL,
                                            FileName = Path.GetFileName(fileName),
                                            Message = "Null OldQualifiedLocation field",
                                            ExtraInfo = "The Locations [OldQualifiedLocation] is null. We will continue."
                                        });
                            }
                            else
                            {
                                // Open the block table
                                MemoryTransaction mtrdblt = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                                // The block table and model-space walk are reopened for each
                                // entry, so a drawing with N entries is walked N times.
                                OdDbBlockTable blockTable = (OdDbBlockTable) pDb.getBlockTableId().safeOpenObject();

                                // Open the model space record
                                MemoryTransaction mtrdbbt = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                                OdDbSymbolTableIterator i = blockTable.newIterator();
                                for (i.start(); !i.done(); i.step())
                                {
                                    OdDbBlockTableRecord blockTableRecord = (OdDbBlockTableRecord)i.getRecordId().safeOpenObject();

                                    if (blockTableRecord != null && blockTableRecord.isLayout()
                                        && blockTableRecord.getName().ToLower().Contains("model"))
                                    {
                                        OdDbObjectIterator j = blockTableRecord.newIterator();
                                        MemoryTransaction mtrdbbtr =
                                            MemoryManager.GetMemoryManager().StartTransaction(Thread.CurrentThread.ManagedThreadId);
                                        while (!j.done())
                                        {
                                            MemoryTransaction mtrdbbtrovcp =
                                                MemoryManager.GetMemoryManager().StartTransaction(Thread.CurrentThread.ManagedThreadId);
                                            // Entities that the cast does not turn into a block
                                            // reference are passed over, but their entity
                                            // transaction is still stopped and the iterator still
                                            // steps.
                                            OdDbBlockReference pEnt = OdDbBlockReference.cast(j.objectId().safeOpenObject());
                                            if (pEnt != null)
                                            {
                                                // We found a block reference so lets try to use it to get the LOCATION
                                                MemoryTransaction mtrdbbtrovcpov =
                                                    MemoryManager.GetMemoryManager().StartTransaction(Thread.CurrentThread.ManagedThreadId);

                                                OdDbAttribute locationAttribute = FindODAObjects.FindAttributeByTag(pEnt, "Location");

                                                if (locationAttribute == null)
                                                {
                                                    mm.StopTransaction(mtrdbbtrovcpov);
                                                }
                                                else
                                                {
                                                    // We have a location match. Updated the autoPanel part of the Location but retain the
                                                    // Elev and Slot. We don't check the equipment name because they need to rename the
                                                    // autopanel across all projects. The Equipment name has already been updated.
                                                    if (locationAttribute.textString().Contains(loc.OldQualifiedLocation))
                                                    {
                                                        // Contains only pre-filters the value. The exact
                                                        // comparison of the panel part below decides whether
                                                        // anything changes, so a value that merely contains
                                                        // the old location elsewhere is left alone.
                                                        string fullLocationFromFigure = locationAttribute.textString();

                                                        string autoElevAndSlot = null;

                                                        // The split is the same as in the delimiter task. A
                                                        // delimiter at index 0 or no delimiter at all sends
                                                        // the value to the whole-value comparison below.
                                                        int lastLocationDelimiter = fullLocationFromFigure.LastIndexOf(settings.LocationDelimiter);
                                                        if (lastLocationDelimiter > 0)
                                                        {
                                                            string autoPanel = fullLocationFromFigure.Substring(0, lastLocationDelimiter);
                                                            autoElevAndSlot = fullLocationFromFigure.Substring(lastLocationDelimiter + 1);

                                                            // The separator written back is NewLocationDelimiter
                                                            // when it is set, and otherwise the old delimiter.
                                                            // The elevation and slot part is copied across
                                                            // unchanged.
                                                            string delims = string.IsNullOrEmpty(settings.NewLocationDelimiter)
                                                                                ? settings.LocationDelimiter
                                                                                : settings.NewLocationDelimiter;

                                                            // We only replace on exact match. Ignore the match if those conditions are not true. This will keep something
                                                            // like LCP A1, LCP A1 A, and LCP 1  distinct from one another
                                                            if (autoPanel == loc.OldQualifiedLocation)
                                                            {
                                                                // Worked example with delimiter "-",
                                                                // OldQualifiedLocation "LCP A1" and
                                                                // QualifiedLocation "LCP B1": "LCP A1-3.2" becomes
                                                                // "LCP B1-3.2". "LCP A1 A-3.2" passes Contains, but
                                                                // its panel "LCP A1 A" differs, so it is left alone
                                                                // and counts nothing.
                                                                locationAttribute.setTextString(
                                                                    string.Format("{0}{1}{2}", 
                                                                    loc.QualifiedLocation, 
                                                                    delims, 
                                                                    autoElevAndSlot));
                                                                returnList.Add(
                                                                    new RippleOpReturnValue()
                                                                    {
                                                                        ActionStatus =
                                                                            RippleOpReturnValue.Statuses.OK,
                                                                        FileName = Path.GetFileName(fileName),
                                                                        Message =
                                                                            string.Format(
                                                                                "Found and updated {0} to {1}",
                                                                                fullLocationFromFigure,
                                                                                locationAttribute.textString()),
                                                                        FigureHandle =
                                                                            pEnt.handle()?.ToString()
                                                                    });

                                                                updatedAnyLocations++;
                                                            }
                                                        }
                                                        else if (fullLocationFromFigure == loc.OldQualifiedLocation)
                                                        {
                                                            // Probably crap data - but let's update anyway - no elev or slot
                                                            locationAttribute.setTextString(
                                                                    string.Format("{0}",
                                                                        loc.QualifiedLocation));
                                                            // Reached when the value has no usable delimiter.
                                                            // Only a value equal as a whole to
                                                            // OldQualifiedLocation is replaced, and it becomes
                                                            // QualifiedLocation alone, with no delimiter added.
                                                            // For example, "LCP A1" becomes "LCP B1".
                                                            returnList.Add(
                                                                new RippleOpReturnValue()
                                                                {
                                                                    ActionStatus =
                                                                        RippleOpReturnValue.Statuses.OK,
                                                                    FileName = Path.GetFileName(fileName),
                                                                    Message =
                                                                        string.Format(
                                                                            "Found and updated {0} to {1}",
                                                                            fullLocationFromFigure,
                                                                            locationAttribute.textString()),
                                                                    FigureHandle =
                                                                        pEnt.handle()?.ToString()
                                                                });

                                                            updatedAnyLocations++;
                                                        }
                                                    }

                                                    mm.StopTransaction(mtrdbbtrovcpov);
                                                }
                                            }
                                            // The entity transaction is stopped before stepping on
                                            // every branch, including entities without a Location
                                            // attribute and ones that did not match.
                                            mm.StopTransaction(mtrdbbtrovcp);
                                            j.step();
                                        }

                                        mm.StopTransaction(mtrdbbtr);
                                    }
                                }

                                mm.StopTransaction(mtrdbbt);
                                mm.StopTransaction(mtrdblt);

                                // Adds one NOTFOUND per entry that changed nothing. Worked
                                // example: entry 1 updates two figures and entry 2 updates none.
                                // The drawing gets two OK entries and one NOTFOUND, and it is
                                // still saved because entry 1 set saveMe.
                                if (updatedAnyLocations == 0)
                                {
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.NOTFOUND, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = string.Format("{0} Not Found", loc.OldQualifiedLocation)
                                            });
                                }
                                else
                                {
                                    saveMe = true;
                                }
                            }
                        }

                        // Save
                        if (saveMe)
                        {
                            MemoryTransaction mtrBackup = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                            try
                            {
                                // The backup is taken from disk before writing, so it holds the
                                // content as it was before every entry in this pass, not just the
                                // last one.
                                File.Copy(pDb.getFilename(), pDb.getFilename() + settings.BackupExtension, true);
                                lock (sync)
                                {
                                    // As in the delimiter task, the path is added before
                                    // writeFile, so a failed write is restored from this backup
                                    // before the retry reapplies all entries.
                                    this.backupList.Add(fileName);
                                    if (settings.UIMessageHandler != null)
                                    {
                                        settings.UIMessageHandler.Report(string.Format("Saving: {0}", fileName));
                                    }

                                    pDb.writeFile(pDb.getFilename(), SaveType.kDwg, pDb.originalFileVersion(), true);
                                }
                                var fi = new FileInfo(pDb.getFilename());
                                returnList.Add(
                                    new RippleOpReturnValue()
                                        {
                                            ActionStatus = RippleOpReturnValue.Statuses.OK, 
                                            FileName = Path.GetFileName(fileName), 
                                            Message = "Successfully Saved", 
                                            ExtraInfo =
                                                string.Format(
                                                    "File size = {0} - Created backup at: {1}", 
                                                    fi.Length, 
                                                    pDb.getFilename() + settings.BackupExtension)
                                        });
                            }
                            catch (OdError ex)
                            {
                                // The same one-retry rule as for reads: the first save failure is
                                // listed for retry, and a repeat failure is final.
                                lock (sync)
                                if (!this.RetryList.Contains(fileName))
                                {
                                    this.RetryList.Add(fileName);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Saving - Added to retry list", 
                                                ExtraInfo = ex.description()
                                            });
                                }
                                else
                                {
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Saving", 
                                                ExtraInfo = ex.description()
                                            });
                                }
                            }
                            catch (Exception ex)
                            {
                                lock (sync)
                                if (!this.RetryList.Contains(fileName))
                                {
                                    this.RetryList.Add(fileName);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Saving - Added to retry list", 
                                                ExtraInfo = ex.Message
                                            });
                                }
                                else
                                {
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Saving", 
                                                ExtraInfo = ex.Message
                                            });
                                }
                            }
                            finally
                            {
                                mm.StopTransaction(mtrBackup);
                            }
                        }

                        // The outer transaction is stopped after the save attempt, or directly
                        // when nothing matched.
                        mm.StopTransaction(mtr);

                        return returnList;
                    });
        }





        /// <summary>
        /// Sets color and line type for each project signal type on its base layer and on its _NO
        /// and _PIN companion layers, in every drawing. It edits layer table records rather than
        /// block attributes. The run follows the same initialize, fan-out, wait, retry and shutdown
        /// sequence as the other Ripple methods.
        /// </summary>
        public IEnumerable<RippleOpReturnValue> RippleProjectSignalTypes(RippleProjectSignalTypesConfig settings)
        {
            var sw = new Stopwatch();
            sw.Start();

            // These are all for the ODA memory management and services
            // The tick for low fragmentation doesn't work in the constructor.
            MemoryManager mm = MemoryManager.GetMemoryManager();
            MemoryTransaction mtr = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
            SystemServices s = new SystemServices();
            ExHostAppServices hostApp = new ExHostAppServices();
            hostApp.disableOutput(true);
            hostApp.setMtMode(1);

            TD_Db.odInitialize(s);
            this.backupList.Clear();
            // Progress steps in this operation are reported only when a drawing is saved, so
            // unchanged or skipped drawings do not advance the bar toward this value.
            this.progressMax = settings.TheDrawingsCollection.Count - 1;

            var tasks = new Task<List<RippleOpReturnValue>>[settings.TheDrawingsCollection.Count];
            for (int i = 0; i < settings.TheDrawingsCollection.Count; i++)
            {
                var dp = settings.TheDrawingsCollection[i];
                string fileName = RelativeDrawingPathHelpers.GetFullPathFromRelPath(settings.ProjectPath, dp.DrawingPath);
                tasks[i] = RippleSignalTypesToOneDrawing(settings, fileName, hostApp);
            }

            Task.WaitAll(tasks);

            var returnList = new List<RippleOpReturnValue>();

            foreach (var task in tasks)
            {
                foreach (var result in task.Result)
                {
                    returnList.Add(result);
                }
            }

            foreach (string fileName in this.RetryList)
            {
                string backupFileName = fileName + settings.BackupExtension;
                if (!File.Exists(backupFileName))
                {
                    returnList.Add(
                        new RippleOpReturnValue()
                            {
                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                FileName = Path.GetFileName(fileName), 
                                Message = "Unable to find back up file. No Retry."
                            });
                    continue;
                }
                if (this.backupList.Contains(fileName))
                {
                    File.Copy(backupFileName, fileName, true);
                }
                var retryTask = RippleSignalTypesToOneDrawing(settings, fileName, hostApp);
                foreach (var result in retryTask.Result)
                {
                    returnList.Add(result);
                }
            }

            mm.StopTransaction(mtr);
            mm.StopAll();
            TD_Db.odUninitialize();

            sw.Stop();

            returnList.Add(
                new RippleOpReturnValue()
                    {
                        ActionStatus = RippleOpReturnValue.Statuses.INFO, 
                        Message =
                            string.Format(
                                "Scanned {0} drawings in {1}", 
                                settings.TheDrawingsCollection.Count - settings.IgnoreList.Count, 
                                sw.Elapsed.ToString())
                    });

            return returnList;
        }



        /// <summary>
        /// Starts a task for one drawing. For each signal type it looks up as many as three layers
        /// by name, sets their color, changes the color method on the _NO layer's color when
        /// IgnoreTextColor is set, then sets their line type. The drawing is saved once if any
        /// type's color was applied.
        /// </summary>
        private Task<List<RippleOpReturnValue>> RippleSignalTypesToOneDrawing(RippleProjectSignalTypesConfig settings, 
                                                                               string fileName, 
                                                                               ExHostAppServices hostApp)
        {
            return Task.Factory.StartNew(
                () =>
                    {
                        var returnList = new List<RippleOpReturnValue>();

                        // If it's a subfolder then we want to just go onto the next.
                        if (!Path.GetExtension(fileName).Equals(".dwg", StringComparison.InvariantCultureIgnoreCase))
                        {
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.IGNORE, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "Ignoring - it is not a dwg drawing"
                                    });
                            return returnList;
                        }

                        // If we can't find it then we want to skip it
                        if (!File.Exists(fileName))
                        {
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "File not found"
                                    });
                            return returnList;
                        }

                        // If the file is in use, we want to skip it
                        if (settings.IgnoreList.Contains(fileName))
                        {
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.IGNORE, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "Ignoring - it is open"
                                    });
                            return returnList;
                        }

                        // These are all for the ODA memory management and services
                        // The tick for low fragmentation doesn't work in the constructor.
                        MemoryManager mm = MemoryManager.GetMemoryManager();
                        MemoryTransaction mtr = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);

                        bool saveMe = false;

                        OdDbDatabase pDb = null;

                        // Unlike the other tasks, only the Scanning message is reported under this
                        // lock. The progress step for this operation is reported later, during the
                        // save.
                        lock (sync)
                        {
                            if (settings.UIMessageHandler != null)
                            {
                                settings.UIMessageHandler.Report(string.Format("Scanning: {0}", fileName));
                            }
                            // We want to read the file and keep it open until we're done because we need
                            // all of the blockReferences for later
                            try
                            {
                                pDb = hostApp.readFile(fileName);
                            }
                            catch (OdError ex)
                            {
                                // One retry only on fail
                                if (!this.RetryList.Contains(fileName))
                                {
                                    this.RetryList.Add(fileName);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Opening - Adding to retry list", 
                                                ExtraInfo = ex.description()
                                            });
                                }
                                else
                                {
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = "Error Opening", 
                                                ExtraInfo = ex.description()
                                            });
                                }
                            }
                        }

                        if (pDb == null)
                        {
                            mm.StopTransaction(mtr);
                            returnList.Add(
                                new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                        FileName = Path.GetFileName(fileName), 
                                        Message = "DWG file does not exist or is incorrect", 
                                        ExtraInfo = "Null pDB"
                                    });
                            return returnList;
                        }

                        // Types are applied in collection order. When two entries map to the same
                        // layer name, the later entry's color and line type are the ones written
                        // last.
                        foreach (ProjectSignalTypes pst in settings.TheSignalTypesCollection)
                        {
                            // This should never every happen because the signal types data is collected and checked prior to this happening
                            if (string.IsNullOrEmpty(pst.Type))
                            {
                                // An empty Type would look up the layer names "", "_NO" and
                                // "_PIN", so the entry is reported as FAIL and skipped without
                                // touching any layer.
                                returnList.Add(new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.FAIL,
                                        FileName = Path.GetFileName(fileName),
                                        Message =
                                            "Empty Signal Type field - Continuing",
                                        ExtraInfo =
                                            "The Signal Type [Type] field is empty and we don't know what to do so we will keep going."
                                    });
                                continue;
                            }

                            MemoryTransaction mtrdblt = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                            // The layer table is opened for write, and a new transaction is
                            // started for each signal type. Each transaction is stopped on each of
                            // the three exits below: not found, unparsable color, and done.
                            OdDbLayerTable lt = (OdDbLayerTable)pDb.getLayerTableId().safeOpenObject(OpenMode.kForWrite);

                            MemoryTransaction mtrdbltr = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                            // Layer names cannot hold the comma used in some type names, so commas
                            // become underscores before the lookup. For example, "AUDIO,VIDEO" is
                            // looked up as "AUDIO_VIDEO", "AUDIO_VIDEO_NO" and "AUDIO_VIDEO_PIN".
                            // Messages still show the original Type.
                            string whichLayer = pst.Type;
                            if (whichLayer.Contains(","))
                            {
                                whichLayer = whichLayer.Replace(',', '_');
                            }

                            // Each lookup yields an id that is null when the layer is absent. The
                            // three ids are tested separately, so any combination of present
                            // layers is handled.
                            var ovLayerId = lt.getAt(whichLayer);
                            var ovlayerNoId = lt.getAt(string.Format("{0}_NO", whichLayer));
                            var ovlayerPinId = lt.getAt(string.Format("{0}_PIN", whichLayer));

                            // When none of the three layers exists, only the two transactions
                            // started so far are stopped, a NOTFOUND is recorded, and the next
                            // type is handled. This exit never sets saveMe.
                            if (ovLayerId.isNull() && ovlayerNoId.isNull() && ovlayerPinId.isNull())
                            {
                                // Eeek! It's null. Let's just move on.
                                mm.StopTransaction(mtrdbltr);
                                mm.StopTransaction(mtrdblt);
                                returnList.Add(new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.NOTFOUND,
                                        FileName = Path.GetFileName(fileName),
                                        Message = string.Format("No {0} layers to update", pst.Type)
                                    });
                                continue;
                            }

                            // Get the actual layer object with write rights
                            OdDbLayerTableRecord ovLayer = null;
                            // Only the layers that exist are opened for write. Absent ones stay
                            // null and are skipped in both the color step and the line-type step.
                            OdDbLayerTableRecord ovlayerPin = null;
                            OdDbLayerTableRecord ovlayerNo = null;
                            if (!ovLayerId.isNull())
                            {
                                ovLayer = (OdDbLayerTableRecord)ovLayerId.safeOpenObject(OpenMode.kForWrite);
                            }

                            if (!ovlayerPinId.isNull())
                            {
                                ovlayerPin =
                                    (OdDbLayerTableRecord)ovlayerPinId.safeOpenObject(OpenMode.kForWrite);
                            }

                            if (!ovlayerNoId.isNull())
                            {
                                ovlayerNo =
                                    (OdDbLayerTableRecord)ovlayerNoId.safeOpenObject(OpenMode.kForWrite);
                            }

                            MemoryTransaction mtrdbltrmao =
                                mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);

                            OdCmColor newColor = null;

                            // Two flavors of by* and the normal flavors
                            if (pst.Color.ToLower().Contains("by"))
                            {
                                // Any Color text containing "by" in any case, such as "ByLayer" or
                                // "ByBlock", is replaced by "Foreground" before parsing. Other
                                // text goes to FromStringOrInt unchanged. A null Color throws at
                                // ToLower and faults the task.
                                newColor = ColorHelperODA.FromStringOrInt("Foreground");
                            }
                            else
                            {
                                newColor = ColorHelperODA.FromStringOrInt(pst.Color);
                            }

                            // An unparsable color stops all three transactions and records FAIL.
                            // This type's line type is not applied either, and this type does not
                            // set saveMe.
                            if (newColor == null)
                            {
                                mm.StopTransaction(mtrdbltrmao);
                                mm.StopTransaction(mtrdbltr);
                                mm.StopTransaction(mtrdblt);
                                returnList.Add(
                                    new RippleOpReturnValue()
                                    {
                                        ActionStatus =
                                            RippleOpReturnValue.Statuses.FAIL,
                                        FileName = Path.GetFileName(fileName),
                                        Message =
                                            string.Format(
                                                "Unable to parse color for {0}",
                                                pst.Type),
                                        ExtraInfo =
                                            "Fix the color of the Signal Type listed so that it conforms to 0-255, ByLayer, Foreground, or RGB - (R,G,B)"
                                    });
                            }
                            else
                            {
                                if (ovLayer != null)
                                {
                                    // The same newColor object is given to the base layer and then
                                    // to the _PIN layer, before any IgnoreTextColor change further
                                    // down.
                                    ovLayer.setColor(newColor);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                        {
                                            ActionStatus =
                                                RippleOpReturnValue.Statuses.OK,
                                            FileName = Path.GetFileName(fileName),
                                            Message =
                                                string.Format(
                                                    "Set Color for {0} to {1}",
                                                    pst.Type,
                                                    newColor.ToString())
                                        });
                                }

                                if (ovlayerPin != null)
                                {
                                    ovlayerPin.setColor(newColor);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                        {
                                            ActionStatus =
                                                RippleOpReturnValue.Statuses.OK,
                                            FileName = Path.GetFileName(fileName),
                                            Message =
                                                string.Format(
                                                    "Set Color for {0}_Pin to {1}",
                                                    pst.Type,
                                                    newColor.ToString())
                                        });
                                }

                                // The _No layers are for text - if they don't want other text to be changed, they CAN select Ignore Color in the 
                                // Library - which sets it to kByDgnIndex - which is 197 in integers. At the Signal type layer level, the Color settings
                                // won't affect the _NO layer.
                                //
                                // If they don't, they'll need to assign the pst given color individually because they will all be the same color
                                if (settings.IgnoreTextColor)
                                {
                                    // The color method is changed on newColor after the base and
                                    // _PIN layers have already been given it and before the _NO
                                    // layer gets it, so only the _NO layer receives the altered
                                    // color. Moving this step earlier would pass the altered color
                                    // to all three layers.
                                    newColor.setColorMethod(OdCmEntityColor.Items_ColorMethod.kByDgnIndex);
                                }

                                // The message below calls newColor.ToString() after the possible
                                // color method change, so it shows the color the _NO layer
                                // actually received.
                                if (ovlayerNo != null)
                                {
                                    ovlayerNo.setColor(newColor);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                        {
                                            ActionStatus =
                                                RippleOpReturnValue.Statuses.OK,
                                            FileName = Path.GetFileName(fileName),
                                            Message =
                                                string.Format(
                                                    "Set Color for {0}_No to {1}",
                                                    pst.Type,
                                                    newColor.ToString())
                                        });
                                }

                                // Set as soon as a color has been applied, whatever the line-type
                                // outcome. A type whose line type is missing or not found still
                                // causes the drawing to be saved with the new colors.
                                saveMe = true;

                                // We shouldn't be here because of the required field check about 20 levels up but we will check to be extra safe
                                if (!string.IsNullOrEmpty(pst.LineType))
                                {
                                    // The line type is looked up by name in this drawing's
                                    // database. A name that is absent gives a NOTFOUND entry but
                                    // leaves the colors already set in place.
                                    MemoryTransaction
                                        mtrdbltrmaof = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);

                                    var lto = FindODAObjects.FindLineTypeByName(
                                        pDb,
                                        pst.LineType);

                                    if (lto == null)
                                    {
                                        returnList.Add(
                                            new RippleOpReturnValue()
                                            {
                                                ActionStatus =
                                                    RippleOpReturnValue.Statuses.NOTFOUND,
                                                FileName = Path.GetFileName(fileName),
                                                Message =
                                                    string.Format(
                                                        "Could not find the Line Type: {0} for Signal Type: {1}",
                                                        pst.LineType,
                                                        pst.Type)
                                            });
                                    }
                                    else
                                    {
                                        if (ovLayer != null)
                                        {
                                            // All present layers get the same line type id from
                                            // this drawing. The lookup runs per drawing, because
                                            // each drawing holds its own line type records.
                                            ovLayer.setLinetypeObjectId(lto.objectId());
                                            returnList.Add(
                                                new RippleOpReturnValue()
                                                {
                                                    ActionStatus =
                                                        RippleOpReturnValue.Statuses.OK,
                                                    FileName = Path.GetFileName(fileName),
                                                    Message =
                                                        string.Format(
                                                            "Updated the line type for the layer {0} to {1}",
                                                            pst.Type,
                                                            pst.LineType)
                                                });
                                        }

                                        if (ovlayerPin != null)
                                        {
                                            ovlayerPin.setLinetypeObjectId(lto.objectId());
                                            returnList.Add(
                                                new RippleOpReturnValue()
                                                {
                                                    ActionStatus =
                                                        RippleOpReturnValue.Statuses.OK,
                                                    FileName = Path.GetFileName(fileName),
                                                    Message =
                                                        string.Format(
                                                            "Updated the line type for the layer {0}_Pin to {1}",
                                                            pst.Type,
                                                            pst.LineType)
                                                });
                                        }

                                        if (ovlayerNo != null)
                                        {
                                            ovlayerNo.setLinetypeObjectId(lto.objectId());
                                            returnList.Add(
                                                new RippleOpReturnValue()
                                                {
                                                    ActionStatus =
                                                        RippleOpReturnValue.Statuses.OK,
                                                    FileName = Path.GetFileName(fileName),
                                                    Message =
                                                        string.Format(
                                                            "Updated the line type for the layer {0}_No to {1}",
                                                            pst.Type,
                                                            pst.LineType)
                                                });
                                        }
                                    }

                                    mm.StopTransaction(mtrdbltrmaof);
                                }
                                // Probably never happens because we checked it before hand
                                else
                                {
                                    // An empty or null LineType records FAIL, but the colors set
                                    // above stay, and saveMe is already true.
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                            {
                                                ActionStatus = RippleOpReturnValue.Statuses.FAIL, 
                                                FileName = Path.GetFileName(fileName), 
                                                Message = string.Format("Null LineType {0}", pst.Type), 
                                                ExtraInfo =
                                                    "Set the Project Signal Types Line Type to a value other than null"
                                            });
                                }

                                // These three stops close the transactions in reverse order of
                                // start. This is the normal end of a type whose color was parsed.
                                mm.StopTransaction(mtrdbltrmao);
                                mm.StopTransaction(mtrdbltr);
                                mm.StopTransaction(mtrdblt);
                            }
                        }

                        // Save
                        if (saveMe)
                        {
                            MemoryTransaction mtrBackup = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                            try
                            {
                                File.Copy(pDb.getFilename(), pDb.getFilename() + settings.BackupExtension, true);
                                lock (sync)
                                {
                                    this.backupList.Add(fileName);
                                    if (settings.UIMessageHandler != null)
                                    {
                                        settings.UIMessageHandler.Report(string.Format("Saving: {0}", fileName));
                                    }

                                    // Progress is reported here, once per drawing that is about to
                                    // be written, under the same lock as the write.
                                    if (settings.UIProgressHandler != null)
                                    {
                                        settings.UIProgressHandler.Report(1);
                                    }

                                    // The write covers every layer change from all types in one
                                    // save, in the drawing's original version.
                                    pDb.writeFile(pDb.getFilename(), SaveType.kDwg, pDb.originalFileVersion(), true);
                                }
                                var fi = new FileInfo(pDb.getFilename());
                                returnList.Add(
                                    new RippleOpReturnValue()
                                        {
                                            ActionStatus = RippleOpReturnValue.Statuses.OK, 
                                            FileName = Path.GetFileName(fileName), 
                                            Message = "Successfully Saved", 
                                            ExtraInfo =
                                                string.Format(
                                                    "File size = {0} - Created backup at: {1}", 
                                                    fi.Length, 
                                                    pDb.getFilename() + settings.BackupExtension)
                                        });
                            }
                            catch (OdError ex)
                            {
                                // Save failures follow the same one-retry rule as in the other
                                // tasks. On retry, the restored drawing gets every signal type
                                // applied again.
                                lock (sync)
                                if (!this.RetryList.Contains(fileName))
                                {
                                    this.RetryList.Add(fileName);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                        {
                                            ActionStatus = RippleOpReturnValue.Statuses.RETRY,
                                            FileName = Path.GetFileName(fileName),
                                            Message = "Error Saving - Added to retry list",
                                            ExtraInfo = ex.description()
                                        });
                                }
                                else
                                {
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                        {
                                            ActionStatus = RippleOpReturnValue.Statuses.FAIL,
                                            FileName = Path.GetFileName(fileName),
                                            Message = "Error Saving",
                                            ExtraInfo = ex.description()
                                        });
                                }
                            }
                            catch (Exception ex)
                            {
                                lock (sync)
                                if (!this.RetryList.Contains(fileName))
                                {
                                    this.RetryList.Add(fileName);
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                        {
                                            ActionStatus = RippleOpReturnValue.Statuses.RETRY,
                                            FileName = Path.GetFileName(fileName),
                                            Message = "Error Saving - Added to retry list",
                                            ExtraInfo = ex.Message
                                        });
                                }
                                else
                                {
                                    returnList.Add(
                                        new RippleOpReturnValue()
                                        {
                                            ActionStatus = RippleOpReturnValue.Statuses.FAIL,
                                            FileName = Path.GetFileName(fileName),
                                            Message = "Error Saving",
                                            ExtraInfo = ex.Message
                                        });
                                }
                            }
                            finally
                            {
                                mm.StopTransaction(mtrBackup);
                            }
                        }

                        // The task's outer transaction is stopped last, after the save attempt or
                        // directly when no color was applied.
                        mm.StopTransaction(mtr);

                        return returnList;
                    });
        }



        /// <summary>
        /// Updates system attributes on block references whose SysName and Location both equal a
        /// Systems entry's old values. It uses the same initialize, fan-out, wait, retry and
        /// shutdown sequence as the other Ripple methods.
        /// </summary>
        public IEnumerable<RippleOpReturnValue> RippleProjectSystems(RippleProjectSystemsConfig settings)
        {
            var sw = new Stopwatch();
            sw.Start();

            // These are all for the ODA memory management and services
            // The tick for low fragmentation doesn't work in the constructor.
            MemoryManager mm = MemoryManager.GetMemoryManager();
            MemoryTransaction mtr = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
            SystemServices s = new SystemServices();
            ExHostAppServices hostApp = new ExHostAppServices();
            hostApp.disableOutput(true);
            hostApp.setMtMode(1);

            TD_Db.odInitialize(s);
            this.backupList.Clear();

            // One task per drawing entry, index-aligned with TheDrawingsCollection, as in the
            // other runs.
            var tasks = new Task<List<RippleOpReturnValue>>[settings.TheDrawingsCollection.Count];
            for (int i = 0; i < settings.TheDrawingsCollection.Count; i++)
            {
                var dp = settings.TheDrawingsCollection[i];
                string fileName = RelativeDrawingPathHelpers.GetFullPathFromRelPath(settings.ProjectPath, dp.DrawingPath);
                tasks[i] = RippleSystemsToOneDrawing(settings, fileName, hostApp);
            }

            Task.WaitAll(tasks);

            var returnList = new List<RippleOpReturnValue>();

            foreach (var task in tasks)
            {
                foreach (var result in task.Result)
                {
                    returnList.Add(result);
                }
            }

            // The same retry rule applies: a backup must exist, and it is restored only when this
            // call wrote it.
            foreach (string fileName in this.RetryList)
            {
                string backupFileName = fileName + settings.BackupExtension;
                if (!File.Exists(backupFileName))
                {
                    returnList.Add(
                        new RippleOpReturnValue()
                            {
                                ActionStatus = RippleOpReturnValue.Statuses.RETRY, 
                                FileName = Path.GetFileName(fileName), 
                                Message = "Unable to find back up file. No Retry."
                            });
                    continue;
                }
                if (this.backupList.Contains(fileName))
                {
                    File.Copy(backupFileName, fileName, true);
                }
                var retryTask = RippleSystemsToOneDrawing(settings, fileName, hostApp);
                foreach (var result in retryTask.Result)
                {
                    returnList.Add(result);
                }
            }

            mm.StopTransaction(mtr);
            mm.StopAll();
            TD_Db.odUninitialize();

            sw.Stop();

            returnList.Add(
                new RippleOpReturnValue()
                    {
                        ActionStatus = RippleOpReturnValue.Statuses.INFO, 
                        Message =
                            string.Format(
                                "Scanned {0} drawings in {1}", 
                                settings.TheDrawingsCollection.Count - settings.IgnoreList.Count, 
                                sw.Elapsed.ToString())
                    });

            return returnList;
        }



        /// <summary>
        /// Starts a task for one drawing. For each Systems entry it walks model space and finds
        /// block references whose SysName and Location attributes exactly equal the entry's old
        /// values. It overwrites those and any other system attributes present on the figure. The
        /// drawing is saved once if any figure matched.
        /// </summary>
        private Task<List<RippleOpReturnValue>> RippleSystemsToOneDrawing(RippleProjectSystemsConfig settings, 
                                                                               string fileName, 
                                                                               ExHostAppServices hostApp)
        {
            return Task.Factory.StartNew(
                () =>
                {
                    var returnList = new List<RippleOpReturnValue>();
                    // If it's a subfolder then we want to just go onto the next.
                    if (!Path.GetExtension(fileName).Equals(".dwg", StringComparison.InvariantCultureIgnoreCase))
                    {
                        returnList.Add(
                            new RippleOpReturnValue()
                            {
                                ActionStatus = RippleOpReturnValue.Statuses.IGNORE,
                                FileName = Path.GetFileName(fileName),
                                Message = "Ignoring - it is not a dwg drawing"
                            });
                        return returnList;
                    }

                    // If we can't find it then we want to skip it
                    if (!File.Exists(fileName))
                    {
                        returnList.Add(
                            new RippleOpReturnValue()
                            {
                                ActionStatus = RippleOpReturnValue.Statuses.FAIL,
                                FileName = Path.GetFileName(fileName),
                                Message = "File not found"
                            });
                        return returnList;
                    }

                    // If the file is in use, we want to skip it
                    if (settings.IgnoreList.Contains(fileName))
                    {
                        returnList.Add(
                            new RippleOpReturnValue()
                            {
                                ActionStatus = RippleOpReturnValue.Statuses.IGNORE,
                                FileName = Path.GetFileName(fileName),
                                Message = "Ignoring - it is open"
                            });
                        return returnList;
                    }

                    // These are all for the ODA memory management and services
                    // The tick for low fragmentation doesn't work in the constructor.
                    MemoryManager mm = MemoryManager.GetMemoryManager();
                    MemoryTransaction mtr = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);

                    bool saveMe = false;

                    OdDbDatabase pDb = null;

                    lock (sync)
                    {
                        if (settings.UIMessageHandler != null)
                        {
                            settings.UIMessageHandler.Report(string.Format("Scanning: {0}", fileName));
                        }

                        if (settings.UIProgressHandler != null)
                        {
                            // As in the location tasks, the progress step is reported at read
                            // time, once per drawing that passes screening.
                            settings.UIProgressHandler.Report(1);
                        }

                        // We want to read the file and keep it open until we're done because we need
                        // all of the blockReferences for later
                        try
                        {
                            pDb = hostApp.readFile(fileName);
                        }
                        catch (OdError ex)
                        {
                            // One retry only on fail
                            if (!this.RetryList.Contains(fileName))
                            {
                                this.RetryList.Add(fileName);
                                returnList.Add(
                                    new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.RETRY,
                                        FileName = Path.GetFileName(fileName),
                                        Message = "Error Opening - Adding to retry list",
                                        ExtraInfo = ex.description()
                                    });
                            }
                            else
                            {
                                returnList.Add(
                                    new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.FAIL,
                                        FileName = Path.GetFileName(fileName),
                                        Message = "Error Opening",
                                        ExtraInfo = ex.description()
                                    });
                            }
                        }
                    }

                    if (pDb == null)
                    {
                        mm.StopTransaction(mtr);
                        returnList.Add(
                            new RippleOpReturnValue()
                            {
                                ActionStatus = RippleOpReturnValue.Statuses.FAIL,
                                FileName = Path.GetFileName(fileName),
                                Message = "DWG file does not exist or is incorrect",
                                ExtraInfo = "Null pDB"
                            });
                        return returnList;
                    }

                    // Entries are applied in collection order to the same database, so a figure
                    // rewritten by one entry can match a later entry whose old values equal the
                    // new ones.
                    foreach (Systems sys in settings.TheSystemsCollection)
                    {
                        var updatedAnyLocations = 0;

                        // This should be impossible because of a check about 20 levels up. But just in case
                        if (string.IsNullOrEmpty(sys.OldQualifiedLocation) || string.IsNullOrEmpty(sys.OldSysName))
                        {
                            returnList.Add(new RippleOpReturnValue()
                            {
                                ActionStatus = RippleOpReturnValue.Statuses.FAIL,
                                FileName = Path.GetFileName(fileName),
                                Message = "Null OldQualifiedLocation field",
                                ExtraInfo = "The Systems [OldQualifiedLocation] is null. We will continue."
                            });
                        }
                        else
                        {
                            // Open the block table
                            MemoryTransaction mtrdblt = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                            // The block table and model space are walked again for each entry, as
                            // in the locations task.
                            OdDbBlockTable blockTable = (OdDbBlockTable)pDb.getBlockTableId().safeOpenObject();

                            // Open the model space record
                            MemoryTransaction mtrdbbt = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                            OdDbSymbolTableIterator i = blockTable.newIterator();
                            for (i.start(); !i.done(); i.step())
                            {
                                OdDbBlockTableRecord blockTableRecord = (OdDbBlockTableRecord)i.getRecordId().safeOpenObject();

                                if (blockTableRecord != null && blockTableRecord.isLayout()
                                    && blockTableRecord.getName().ToLower().Contains("model"))
                                {
                                    OdDbObjectIterator j = blockTableRecord.newIterator();
                                    MemoryTransaction mtrdbbtr = MemoryManager.GetMemoryManager().StartTransaction(Thread.CurrentThread.ManagedThreadId);
                                    while (!j.done())
                                    {
                                        MemoryTransaction mtrdbbtrovcp = MemoryManager.GetMemoryManager().StartTransaction(Thread.CurrentThread.ManagedThreadId);
                                        OdDbBlockReference pEnt = OdDbBlockReference.cast(j.objectId().safeOpenObject());
                                        if (pEnt != null)
                                        {
                                            MemoryTransaction mtrdbbtrovcpov = MemoryManager.GetMemoryManager().StartTransaction(Thread.CurrentThread.ManagedThreadId);

                                            // A figure must carry both a Location and a SysName
                                            // attribute to be considered. If either is missing,
                                            // the attribute transaction is stopped and the figure
                                            // is passed over.
                                            OdDbAttribute locationAttribute = FindODAObjects.FindAttributeByTag(pEnt, "Location");
                                            if (locationAttribute == null)
                                            {
                                                mm.StopTransaction(mtrdbbtrovcpov);
                                            }
                                            else
                                            {
                                                OdDbAttribute systemAttribute = FindODAObjects.FindAttributeByTag(pEnt, "SysName");
                                                if (systemAttribute == null)
                                                {
                                                    mm.StopTransaction(mtrdbbtrovcpov);
                                                }
                                                else
                                                {
                                                    var sysNameOld = systemAttribute.textString();
                                                    var locOld = locationAttribute.textString();
                                                    // Both comparisons are exact, ordinal and
                                                    // case-sensitive. With OldSysName "SYS1" and
                                                    // OldQualifiedLocation "LCP A1-3", a figure reading
                                                    // "SYS1" and "LCP A1-3" matches, while "sys1" or
                                                    // "LCP A1-3 " does not.
                                                    if (sysNameOld == sys.OldSysName && locOld == sys.OldQualifiedLocation)
                                                    {
                                                        // These attributes are optional on a figure. Each
                                                        // one that is found is overwritten from the entry,
                                                        // and each one that is missing is skipped without an
                                                        // error.
                                                        OdDbAttribute aliasAttribute = FindODAObjects.FindAttributeByTag(pEnt, "Alias");
                                                        OdDbAttribute manufacturerAttribute = FindODAObjects.FindAttributeByTag(pEnt, "Manufacturer");
                                                        if (manufacturerAttribute == null)
                                                        {
                                                            // A figure without a "Manufacturer" tag is tried
                                                            // again under "ManufacturerName", so either tag
                                                            // receives the entry's Manufacturer value.
                                                            manufacturerAttribute = FindODAObjects.FindAttributeByTag(pEnt, "ManufacturerName");
                                                        }
                                                        OdDbAttribute equipNameAttribute = FindODAObjects.FindAttributeByTag(pEnt, "EquipmentName");
                                                        OdDbAttribute ipAddressAttribute = FindODAObjects.FindAttributeByTag(pEnt, "IPAddress");
                                                        OdDbAttribute subnetMaskAttribute = FindODAObjects.FindAttributeByTag(pEnt, "SubnetMask");

                                                        if (systemAttribute != null)
                                                        {
                                                            systemAttribute.setTextString(sys.Sysname);
                                                        }

                                                        if (locationAttribute != null)
                                                        {
                                                            // The whole Location value is replaced with
                                                            // QualifiedLocation. No delimiter split is done
                                                            // here, unlike the location tasks.
                                                            locationAttribute.setTextString(sys.QualifiedLocation);
                                                        }

                                                        if (aliasAttribute != null)
                                                        {
                                                            aliasAttribute.setTextString(sys.Alias);
                                                        }

                                                        if (manufacturerAttribute != null)
                                                        {
                                                            manufacturerAttribute.setTextString(sys.Manufacturer);
                                                        }

                                                        if (equipNameAttribute != null)
                                                        {
                                                            equipNameAttribute.setTextString(sys.EquipmentName);
                                                        }

                                                        if (ipAddressAttribute != null)
                                                        {
                                                            ipAddressAttribute.setTextString(sys.IPAddress);
                                                        }

                                                        if (subnetMaskAttribute != null)
                                                        {
                                                            subnetMaskAttribute.setTextString(sys.SubnetMask);
                                                        }

                                                        // One OK entry is added per matching figure. The
                                                        // message combines the old name and location with
                                                        // the entry's ToString() text.
                                                        returnList.Add(
                                                            new RippleOpReturnValue()
                                                            {
                                                                ActionStatus = RippleOpReturnValue.Statuses.OK,
                                                                FileName = Path.GetFileName(fileName),
                                                                Message = string.Format("{0}@{1} found and updated to {2}", sys.OldSysName, sys.OldQualifiedLocation, sys.ToString()),
                                                                FigureHandle = pEnt.handle().ToString()
                                                            });

                                                        updatedAnyLocations++;
                                                        // A single matching figure is enough to save the
                                                        // drawing. The attribute transaction is then stopped
                                                        // on this branch, just as on the non-matching
                                                        // branch.
                                                        saveMe = true;
                                                        mm.StopTransaction(mtrdbbtrovcpov);
                                                    }
                                                    else
                                                    {
                                                        mm.StopTransaction(mtrdbbtrovcpov);
                                                    }
                                                }
                                            }
                                        }

                                        mm.StopTransaction(mtrdbbtrovcp);
                                        j.step();
                                    }

                                    mm.StopTransaction(mtrdbbtr);
                                }
                            }

                            mm.StopTransaction(mtrdbbt);
                            mm.StopTransaction(mtrdblt);

                            // Adds one NOTFOUND per entry that matched no figure in this drawing,
                            // naming the entry as OldSysName@OldQualifiedLocation.
                            if (updatedAnyLocations == 0)
                            {
                                returnList.Add(
                                    new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.NOTFOUND,
                                        FileName = Path.GetFileName(fileName),
                                        Message = string.Format("{0}@{1} Not Found", sys.OldSysName, sys.OldQualifiedLocation)
                                    });
                            }
                        }
                    }

                    // Save
                    if (saveMe)
                    {
                        MemoryTransaction mtrBackup = mm.StartTransaction(Thread.CurrentThread.ManagedThreadId);
                        try
                        {
                            // The backup is copied from disk before the write, so it holds the
                            // content from before every entry in this pass.
                            File.Copy(pDb.getFilename(), pDb.getFilename() + settings.BackupExtension, true);
                            lock (sync)
                            {
                                this.backupList.Add(fileName);
                                if (settings.UIMessageHandler != null)
                                {
                                    settings.UIMessageHandler.Report(string.Format("Saving: {0}", fileName));
                                }

                                // The path was added to backupList just before this write, so a
                                // failed write is restored from the backup before its retry.
                                pDb.writeFile(pDb.getFilename(), SaveType.kDwg, pDb.originalFileVersion(), true);
                            }
                            var fi = new FileInfo(pDb.getFilename());
                            returnList.Add(
                                new RippleOpReturnValue()
                                {
                                    ActionStatus = RippleOpReturnValue.Statuses.OK,
                                    FileName = Path.GetFileName(fileName),
                                    Message = "Successfully Saved",
                                    ExtraInfo =
                                        string.Format(
                                            "File size = {0} - Created backup at: {1}",
                                            fi.Length,
                                            pDb.getFilename() + settings.BackupExtension)
                                });
                        }
                        catch (OdError ex)
                        {
                            // As in the other tasks, the lock covers only the if/else that
                            // follows, so the RetryList check and add happen while holding sync.
                            lock (sync)
                            if (!this.RetryList.Contains(fileName))
                            {
                                this.RetryList.Add(fileName);
                                returnList.Add(
                                    new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.RETRY,
                                        FileName = Path.GetFileName(fileName),
                                        Message = "Error Saving - Added to retry list",
                                        ExtraInfo = ex.description()
                                    });
                            }
                            else
                            {
                                returnList.Add(
                                    new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.FAIL,
                                        FileName = Path.GetFileName(fileName),
                                        Message = "Error Saving",
                                        ExtraInfo = ex.description()
                                    });
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (sync)
                            if (!this.RetryList.Contains(fileName))
                            {
                                this.RetryList.Add(fileName);
                                returnList.Add(
                                    new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.RETRY,
                                        FileName = Path.GetFileName(fileName),
                                        Message = "Error Saving - Added to retry list",
                                        ExtraInfo = ex.Message
                                    });
                            }
                            else
                            {
                                returnList.Add(
                                    new RippleOpReturnValue()
                                    {
                                        ActionStatus = RippleOpReturnValue.Statuses.FAIL,
                                        FileName = Path.GetFileName(fileName),
                                        Message = "Error Saving",
                                        ExtraInfo = ex.Message
                                    });
                            }
                        }
                        finally
                        {
                            mm.StopTransaction(mtrBackup);
                        }
                    }
                    
                    // The outer transaction is stopped last, after the save attempt or directly
                    // when nothing matched.
                    mm.StopTransaction(mtr);

                    return returnList;
                });
        }
    }
}
