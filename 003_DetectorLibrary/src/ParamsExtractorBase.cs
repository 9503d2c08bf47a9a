/*
 * Base for extractors that turn WMI data into lists of ParamItem rows. A subclass fills
 * tableParamHandling in InitHandlers, mapping each section and parameter pair to a handler
 * delegate, and may set otherHandler as a catch-all. CreateFullTable runs each distinct handler
 * once, optionally on separate threads through WorkerThread, while ExtractParams answers a single
 * pair. GetTable and ExtractSingleRowParam are helpers that let handlers read cached WMI query
 * results and turn single cells into rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Detector.DataManagement;
using System.Data;
using System.Management;
using System.Threading;
using SRCommon;

namespace DetectorLibrary
{
    public abstract class ParamsExtractorBase : IConfigBuildItem
    {
        public delegate List<ParamItem> GetParametersHandlerDlg();

        #region members

        /// <summary>
        /// Keyed on a DictionaryEntry of section and parameter; several keys may share one
        /// delegate.
        /// </summary>
        protected Dictionary<DictionaryEntry, GetParametersHandlerDlg> tableParamHandling = new Dictionary<DictionaryEntry, GetParametersHandlerDlg>();
        protected WMITableCache cache;
        protected WmiAccess wmiAccess;
        protected GetParametersHandlerDlg otherHandler = null;
        /// <summary>
        /// Off by default; while false, every handler runs one after another on the calling thread.
        /// </summary>
        bool _useThreadsForEachHandlerFunctions = false;
        protected List<GetParametersHandlerDlg> HandlersList
        {
            get 
            {
                List<GetParametersHandlerDlg> retHandlersList = new List<GetParametersHandlerDlg>(); ;  
                foreach (GetParametersHandlerDlg handlerDlg in tableParamHandling.Values)
                {
                    // Deduplicated so a delegate mapped to several parameters runs only once per
                    // full table; delegate equality compares both target and method.
                    if (!retHandlersList.Contains(handlerDlg))
                        retHandlersList.Add(handlerDlg);
                }

                return retHandlersList;
            }
        }
        #endregion

        protected ParamsExtractorBase(WMITableCache cache, WmiAccess wmiAccess)
        {
            this.cache = cache;
            // InitHandlers runs after cache is set but before wmiAccess is assigned, so an
            // override sees wmiAccess as null at that point.
            InitHandlers();    
			this.wmiAccess = wmiAccess;
        }

        #region protected methods 
        protected abstract void InitHandlers();
        protected List<ParamItem> ExtractParams(string section, string param)
        {
            DictionaryEntry entry = new DictionaryEntry(section, param);
            // An unmapped pair falls back to otherHandler, which is not told which pair was asked
            // for; with no fallback, a DetectorException is thrown.
            if (tableParamHandling.ContainsKey(entry))
                return tableParamHandling[entry].Invoke();
            else
            {
                if (otherHandler != null)
                    return otherHandler.Invoke();
                else
                    throw new DetectorException("Unreconized parameter found with no handler.");
            }
        }

        /// <summary>
        /// CreateFullTable returns a dictionary of the computer data.
        /// </summary>
        /// <returns>A dictionary of the detected data.</returns>
        public virtual List<ParamItem> CreateFullTable()
        {
            try
            {
                List<ParamItem> retList = new List<ParamItem>();
                List<Thread> threadList = null;
                if (_useThreadsForEachHandlerFunctions)
                    threadList = new List<Thread>();
                // Null delegates in the map are skipped.
                foreach (GetParametersHandlerDlg handlerDlg in HandlersList)
                {
                    if (handlerDlg == null) continue;
                    else
                    {
                        // In sequential mode, a handler that throws or returns null makes the
                        // whole call return null through the catch below, losing rows already
                        // gathered.
                        if (_useThreadsForEachHandlerFunctions)
                        {
                            WorkerThread tmpHadlerThread = new WorkerThread(retList, handlerDlg);
                            Thread newHadnlerThread = new Thread(tmpHadlerThread.DoJob);
                            threadList.Add(newHadnlerThread);
                        }
                        else
                            retList.AddRange(handlerDlg()); 
                    }
                }
                // The catch-all handler runs last, after every mapped handler.
                if (otherHandler != null)
                {
                    if (_useThreadsForEachHandlerFunctions)
                    {
                        WorkerThread tmpHadlerThread = new WorkerThread(retList, otherHandler);
                        Thread newHadnlerThread = new Thread(tmpHadlerThread.DoJob);
                        threadList.Add(newHadnlerThread);
                    }
                    else
                        retList.AddRange(otherHandler());
                }
                if (_useThreadsForEachHandlerFunctions)
                {
                    // All threads are started together, and the method then spins until none is
                    // alive; each WorkerThread appends to retList under a lock on that list.
                    foreach (Thread t in threadList)
                        t.Start();
                    Boolean anyAlive = true;
                    while (anyAlive)
                    {
                        anyAlive = false;
                        foreach (Thread t in threadList)
                        {
                            if (t.IsAlive)
                            {
                                anyAlive = true;
                                break;
                            }
                        }
                    }
                }
                return retList;
            }
            catch (Exception ex)
            {
                // Null signals failure to callers such as HandlerDetector, as distinct from an
                // empty list.
                Logger.Error("error creating full table", ex);
                return null;
            }
        }

        /// <summary>
        /// GetSingleField returns a list of details on a single field.
        /// </summary>
        /// <param name="section">section name</param>
        /// <param name="field">field name</param>
        /// <returns>Details of a single field</returns>
        public virtual List<ParamItem> GetSingleField(string section, string field)
        {  
            return ExtractParams(section, field);
        }

        protected static DataTable GetTable(string className, string whereClause, WMITableCache cache)
        {

            DataTable wmiTable;
            // An empty where clause selects the whole-class cache entry; otherwise the class and
            // clause together form the key.
            if (whereClause.Length == 0)
                wmiTable = cache[className];
            else
            {
                WMITableKey key = new WMITableKey(className, whereClause);
                wmiTable = cache[key];
            }
            return wmiTable;
        }

        protected ParamItem ExtractSingleRowParam(string sectionName, string paramName, DataTable wmiTable, string fieldName, int rowId)
        {
            try
            {
                // Returns null when the table is missing or empty or the cell is null or DBNull; a
                // bad row index or column name is caught, logged as a warning, and also gives
                // null.
                if (wmiTable == null)
                    return null;
                if (wmiTable.Rows.Count > 0)
                {
                    if (wmiTable.Rows[rowId][fieldName] != null && !Convert.IsDBNull(wmiTable.Rows[rowId][fieldName]))
                    {
                        // Normal string value:
                        if (!wmiTable.Rows[rowId][fieldName].GetType().IsArray)
                            return new ParamItem(sectionName, paramName, wmiTable.Rows[rowId][fieldName].ToString());
                        // Handle string array value
                        string str = string.Empty;
                        // Array cells are joined with a semicolon after each element, so {"a","b"}
                        // becomes "a;b;".
                        Array arr = (Array)wmiTable.Rows[rowId][fieldName];
                        foreach (Object obj in arr)
                        {
                            str = string.Format("{0}{1};", str, obj.ToString());
                        }
                        return new ParamItem(sectionName, paramName, str);
                    }
                }
            }
            catch { Logger.Warn("Cannot extract: " + fieldName); }
            return null;
        }

        protected ParamItem ExtractSingleRowParam(string sectionName, string paramName, DataTable wmiTable, string fieldName)
        {
            // Uses row 0, the only row when a query returns a single instance.
            return ExtractSingleRowParam(sectionName, paramName, wmiTable, fieldName, 0);
        }
        

        #endregion
    }

    /// <summary>
    /// Runs one handler delegate on its own thread and appends its rows to a list shared with other
    /// workers.
    /// </summary>
    public class WorkerThread
    {
        List<ParamItem> _paramsLists;
        ParamsExtractorBase.GetParametersHandlerDlg _hadnlerDlg;
        static private object lockObject = new object();

        public WorkerThread(List<ParamItem> paramsList, ParamsExtractorBase.GetParametersHandlerDlg handlerDlg)
        {
            _hadnlerDlg = handlerDlg; 
            _paramsLists = paramsList;
        }

        public void DoJob()
        {
            try
            {
                List<ParamItem> tmpListParams = _hadnlerDlg();
                // The shared result list itself serves as the lock, so concurrent workers append
                // one at a time; the handler call stays outside the lock so handlers still run in
                // parallel.
                lock (_paramsLists)
                {
                    _paramsLists.AddRange(tmpListParams);
                }
            }
            catch (Exception ex)
            {
                // A static lock serializes error logging across all workers; a handler that throws
                // or returns null contributes no rows.
                lock (lockObject)
                {
                    Logger.Error("Error running handler", ex);
                }
            }
        }
    }
}
