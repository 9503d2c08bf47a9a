/*
 * Lists each Windows optional feature with its install state as a parameter of the
 * WindowsComponents section. It reads the Win32_OptionalFeature rows from the shared WMI table
 * cache. InitHandlers hooks ExtractComponents into the base class as its otherHandler delegate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SRCommon;
using Detector.DataManagement;


namespace DetectorLibrary.DetectorHandlers
{
	/// <summary>
	/// summary: WindowsComponents - each Windows optional component with its install state.
	/// </summary>
	public class WindowsComponents: ParamsExtractorBase
	{
		const string OptionalFeatureClass = "Win32_OptionalFeature";

		public WindowsComponents(WMITableCache cache, WmiAccess wmiAccess)
			: base(cache, wmiAccess)
		{
			this.wmiAccess = wmiAccess;
		}

#region IParamsExtractor Members

		protected override void InitHandlers()
		{
			base.otherHandler = new GetParametersHandlerDlg(this.ExtractComponents);
		}

		#endregion
		private List<ParamItem> ExtractComponents()
		{
			List<ParamItem> retVal = new List<ParamItem>();
			Logger.Debug("Running ExtractComponents" );

            try
            {
				DataTable dataTable = cache[OptionalFeatureClass];

				foreach(DataRow dataRow in dataTable.Rows)
				{
					// InstallState 1 is enabled, 2 disabled and 3 absent.
					string state;
					// The state is compared as text, so the cell's numeric type does not matter.
					// For example, a row named X with InstallState 2 becomes (WindowsComponents,
					// X, Disabled), and 0 becomes Unknown.
					switch (dataRow["InstallState"].ToString())
					{
						case "1": state = "Enabled"; break;
						case "2": state = "Disabled"; break;
						case "3": state = "Absent"; break;
						default: state = "Unknown"; break;
					}
					retVal.Add(new ParamItem("WindowsComponents",dataRow["Name"].ToString(),state));
				}

			return retVal;

            }
            catch(Exception e)
            {
                // On any failure, such as the cache lookup throwing, the error is logged and the
                // items gathered so far are returned.
                Logger.Error("Failed to ExtractComponents",e) ;
			    return retVal;
            }
		}
	}
}
