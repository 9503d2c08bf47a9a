/*
 * Reports each Windows service's running state and start mode from the cached Win32_Service WMI
 * table; the base class runs ExtractServices through the delegate set in InitHandlers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SRCommon;
using Detector.DataManagement;


namespace DetectorLibrary.DetectorHandlers
{
	/// <summary>
	/// summary: Services
	/// </summary>
	public class Services: ParamsExtractorBase
	{

		const string ServiceClass = "win32_Service";
		private const string StartMode = " Start Mode";


		public Services(WMITableCache cache, WmiAccess wmiAccess)
			: base(cache, wmiAccess)
		{
			this.wmiAccess = wmiAccess;
		}

#region IParamsExtractor Members

		protected override void InitHandlers()
		{
			base.otherHandler = new GetParametersHandlerDlg(this.ExtractServices);
		}

		#endregion
		/// <summary>
		/// Each service gives two "Services" items: its name mapped to Started or Stopped, and
		/// "&lt;name&gt; Start Mode" holding the StartMode text. Only the text "True" counts as
		/// started. An exception partway through returns the items gathered so far.
		/// </summary>
		private List<ParamItem> ExtractServices()
		{
			List<ParamItem> retVal = new List<ParamItem>();
			Logger.Debug("Running ExtractServices" );
            
            try
            {
				DataTable dataTable = cache[ServiceClass];
			         
				foreach(DataRow dataRow in dataTable.Rows)
				{
					if (dataRow["Started"].ToString()=="True")
						retVal.Add(new ParamItem("Services",dataRow["Name"].ToString(),"Started"));
					else
						retVal.Add(new ParamItem("Services",dataRow["Name"].ToString(),"Stopped"));
				
					retVal.Add(new ParamItem("Services",dataRow["Name"].ToString()+ StartMode,dataRow["StartMode"].ToString()));				
				}
            
			return retVal;

            }
            catch(Exception e)
            {
                Logger.Error("Failed to ExtractServices",e) ;
			    return retVal;
            }
		}
	}
}
