/*
 * Copies one extractor's full result into a shared parameter table. Callers set both public fields
 * and then call PerformHandlerDetection, as DetectorManager does once per extractor.
 */
using System;
using System.Collections.Generic;
using Detector.DataManagement;
using SRCommon;

namespace DetectorLibrary
{
    /// <summary>
    /// HandlerDetector creates a table of extracted parameters
    /// </summary>
    public class HandlerDetector
    {
        public ParamsExtractorBase extractor;
        public ExtractedParamsTableWrap paramsTable;

        public void PerformHandlerDetection()
        {
            Logger.Info("Perform new instance of PerformHandlerDetection of " + extractor.ToString());
            // Exceptions are logged and swallowed, so a failing extractor leaves the table as
            // filled so far and the caller's next extractor still runs.
            try
            {
                List<ParamItem> paramsList = extractor.CreateFullTable();
                // A null list is how CreateFullTable reports its own failure, so here it is only
                // logged.
                if (paramsList == null)
                    Logger.Error("Error - " + extractor.ToString() + " could not create full table");
                else
                {
                    foreach (ParamItem item in paramsList)
                    {
                        // Null items are skipped so one empty value does not stop the rest from
                        // being inserted.
                        if (item != null)
                        {
                            Logger.Debug(string.Format("Insert item to detection table {0}, {1} , {2} ",item.Section, item.Parameter, item.Value));
                            paramsTable.InsertParam(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Could not run {0}", extractor.ToString()), ex);
            }
        }

        
    }
}
