/*
 * Reports, for each local fixed disk in the cached Win32_LogicalDisk table, the access rights each
 * trustee holds on the drive's root folder. The base class runs ExtractStuff through the delegate
 * set in InitHandlers, and ExtractStuff walks the drives. GetPriviliges reads each folder's DACL
 * through wmiAccess, groups the entries by trustee, and names each numeric mask from masksTable.
 * Failures are logged per drive, so one unreadable drive does not drop the others.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SRCommon;
using Detector.DataManagement;


namespace DetectorLibrary.DetectorHandlers 
{
	/// <summary>
	/// Security
	/// </summary>
	public class Security: ParamsExtractorBase
	{
		
        private const string DiskClass = "Win32_LogicalDisk";
        private const string DiskWhere =  "DriveType='3'";
       
        
        /// <summary>
        /// Maps exact access-mask values to names. Lookups need an exact match, so a combined mask
        /// such as 3 (1 plus 2) finds nothing.
        /// </summary>
        private Dictionary<UInt32, string> masksTable=new Dictionary<UInt32, string>();

        public Security(WMITableCache cache, WmiAccess wmiAccess)
			: base(cache, wmiAccess)
		{
            this.wmiAccess = wmiAccess;
			initMaskTable();
		}

		private void initMaskTable()
		{
			masksTable.Add(1179785, "Read"); 
			masksTable.Add(1179817, "Read_Execute"); 
			masksTable.Add(1180095, "Read_Write_Execute"); 
			masksTable.Add(1245631, "Read_Write_Execute_Delete");
			masksTable.Add(2032127, "Full_Control");	// Full Control  = F 
			masksTable.Add(268435456,"GenericAll");
			masksTable.Add(1,"FileReadData");
			masksTable.Add(2,"FileWriteData");
			masksTable.Add(4,"FileAppendData");
			masksTable.Add(8,"FileReadEA");
			masksTable.Add(16,"FileWriteEA");
			masksTable.Add(32,"FileExecute");
			masksTable.Add(64,"FileDeleteChild");
			masksTable.Add(128,"FileReadAttributes");
			masksTable.Add(256,"FileWriteAttributes");
			masksTable.Add(65536,"Delete"); 
			masksTable.Add(131072,"ReadControl"); 
			masksTable.Add(262144,"WriteDac"); 
			masksTable.Add(524288,"WriteOwner");
			masksTable.Add(1048576,"Synchronize"); 
			masksTable.Add(16777216,"AccessSystemSecurity"); 
			masksTable.Add(33554432,"MaximumAllowed"); 
		}


		#region IParamsExtractor Members


		protected override void InitHandlers()
		{
			base.otherHandler = new GetParametersHandlerDlg(this.ExtractStuff);
		}

		#endregion


		private List<ParamItem> ExtractStuff()
		{
			return ItearteTable();
			
		}

		private List<ParamItem> ItearteTable()
		{
			List<ParamItem> retVal = new List<ParamItem>();
			Logger.Debug("Running ItearteTable ") ;
            
            try
            {
				DataTable tb = cache[new WMITableKey(DiskClass, DiskWhere)];

				// The where clause already filters to DriveType 3, and Select filters again. If
				// the table lacks the column, Select throws and the catch logs "Drives info are
				// missing".
				DataRow[] rows = tb.Select("[DriveType] = 3");
				
				foreach(DataRow row in rows)
				{
					string curName = row["name"].ToString();
					try
					{
						// A drive name such as "C:" becomes the root path "C:\".
						retVal.AddRange(GetPriviliges(curName +"\\"));
					}
					catch(Exception e)
					{
						Logger.Error("Failed to read the access list of " + curName, e);
					}
				}
			
            	return retVal;
            }
            catch(Exception e)
            {
               Logger.Error("Failed to ItearteTable ",e) ;
			   Logger.Debug("Please check wmi connection on that machine");
               if (e.Message.Contains("Cannot find column [DriveType]"))
               {
					Logger.Debug("Drives info are missing");
			   } 
			   return retVal;
            }
		}


		/// <summary>
		/// Sorting by Trustee makes each trustee's entries adjacent, and each run becomes one item
		/// whose value joins the mask names with ';'. The section is "Access_rights_" plus the
		/// folder with '\', ' ' and ':' turned into '_', e.g. "C:\" gives "Access_rights_C__". A
		/// null table yields nothing; a non-numeric Value throws to the caller.
		/// </summary>
		List<ParamItem> GetPriviliges(string folder) 
		{
			List<ParamItem> retVal = new List<ParamItem>();
			
			DataTable dataTable = wmiAccess.GetDACLTable(folder);

			if (dataTable==null)
				return retVal;
		
			DataView dataView = new DataView( dataTable );
			
			dataView.Sort = ("Trustee ASC" );

			string lastTrustee="";
			string translatedMasks="";
			foreach( DataRowView myDataRowView in dataView )
			{ 
				// The length test stops rows with an empty Trustee from being merged. Such rows
				// start a run that is never emitted, because the flush needs a non-empty name.
				if (lastTrustee== myDataRowView.Row["Trustee"].ToString() && lastTrustee.Length!=0)
				{
						if (translatedMasks.Length!=0)
							translatedMasks+=";";					
						translatedMasks+= TranslateMaskToString(UInt32.Parse(myDataRowView.Row["Value"].ToString()));
				}
				else
				{
					// A new trustee flushes the previous run before starting its own.
					if (lastTrustee.Length!=0)
						retVal.Add(new ParamItem("Access_rights_"+folder.Replace("\\","_").Replace(" ","_").Replace(":","_"),lastTrustee,translatedMasks));
					
					lastTrustee = myDataRowView.Row["Trustee"].ToString();
						translatedMasks = TranslateMaskToString(UInt32.Parse(myDataRowView.Row["Value"].ToString()));
					
				} 
			}
			// Flushes the final run, which the loop leaves pending.
			if (lastTrustee.Length!=0)
				retVal.Add(new ParamItem("Access_rights_"+folder.Replace("\\","_").Replace(" ","_").Replace(":","_"),lastTrustee,translatedMasks));				

			return retVal;
		} 
		

				
		/// <summary>
		/// Unknown masks translate to an empty string, which then adds no ';' before the next name,
		/// e.g. an unknown mask followed by Read yields "Read".
		/// </summary>
		private string TranslateMaskToString(UInt32 mask)
		{
			if(masksTable.ContainsKey(mask))
				return masksTable[mask].ToString();
		
			return string.Empty;
		}
	}
}
