/*
 * Reports each environment variable of the current process as a parameter of the Environment
 * section, named by the variable and holding its value. InitHandlers hooks ExtractEnvironment into
 * the base class as its otherHandler delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SRCommon;
using Detector.DataManagement;


namespace DetectorLibrary.DetectorHandlers
{
	/// <summary>
	/// summary: WindowsAdjustments - the Environment section, one setting per environment
	/// variable by its name.
	/// </summary>
	public class WindowsAdj: ParamsExtractorBase
	{
		const string EnvironmentSection = "Environment";

		public WindowsAdj(WMITableCache cache, WmiAccess wmiAccess)
			: base(cache, wmiAccess)
		{
			this.wmiAccess = wmiAccess;
		}

#region IParamsExtractor Members

		protected override void InitHandlers()
		{
			base.otherHandler = new GetParametersHandlerDlg(this.ExtractEnvironment);
		}

		#endregion
		private List<ParamItem> ExtractEnvironment()
		{
			List<ParamItem> retVal = new List<ParamItem>();
			Logger.Debug("Running ExtractEnvironment" );
			// GetEnvironmentVariables returns a non-generic IDictionary, so each entry comes as a
			// DictionaryEntry whose key and value are turned into text.
			foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables())
				retVal.Add(new ParamItem(EnvironmentSection, variable.Key.ToString(), variable.Value.ToString()));
			return retVal;
		}
	}
}
