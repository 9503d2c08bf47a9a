/*
 * Collects the machine's identity, local accounts, local groups, DNS suffix and network adapter
 * settings from cached WMI tables and the registry, and returns them as ParamItem lists under
 * sections such as "Network", "OtherNetwork", "LocalUsers", "LocalGroups" and "NICn". The base
 * class runs ExtractAll through the delegate set in InitHandlers, and ExtractAll joins the
 * computer details with the adapter details. Adapter extraction runs in three phases that share
 * two dictionaries. First, physical adapters are numbered and keyed by MAC. Second, their IP
 * configurations are matched by MAC and keyed by SettingID. Third, the NetBT binding list in the
 * registry decides which adapters are written out, and in what order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Detector.DataManagement;
using System.Data;
using SRCommon;

namespace DetectorLibrary.DetectorHandlers
{
	/// <summary>
	/// handles Network domain
	/// </summary>
	public class Network: ParamsExtractorBase
	{
		/// <summary>
		/// Maps Win32_ComputerSystem DomainRole codes 0 to 5 to display names. Any other code makes
		/// the lookup in ExtractCompDetails throw KeyNotFoundException, which that method's outer
		/// catch logs.
		/// </summary>
		private Dictionary<int, string> domainRolesTable=new Dictionary<int, string>();
		private const string ComputerSystemClass="Win32_ComputerSystem";
		private const string UserAccountsClass="Win32_UserAccount";
		private const string GroupsClass="Win32_Group";

		private const string NetworkAdaptersClass="Win32_NetworkAdapter";
		private const string EtherNet = "Ethernet 802.3";
		/// <summary>
		/// Column read from each adapter row; if the column is missing, the adapter is treated as
		/// physical.
		/// </summary>
		private const string PhysicalAdapter = "PhysicalAdapter";
		private const string NetworkAdapterConfigurationClass="Win32_NetworkAdapterConfiguration";

		public Network(WMITableCache cache,WmiAccess wmiAccess):base(cache, wmiAccess)
		{
			this.wmiAccess = wmiAccess;
			// Must run in the constructor, before any extraction looks up a role name.
			InitDomainRolesTable();

		}

		protected override void InitHandlers()
		{
			// The base class invokes ExtractAll through otherHandler.
			base.otherHandler = new GetParametersHandlerDlg(this.ExtractAll);
		}

		private void InitDomainRolesTable()
		{
			domainRolesTable.Add(0,"Standalone Workstation");
			domainRolesTable.Add(1,"Member Workstation");
			domainRolesTable.Add(2,"Standalone Server");
			domainRolesTable.Add(3,"Member Server");
			domainRolesTable.Add(4,"Backup Domain Controller");
			domainRolesTable.Add(5,"Primery Domain Controller");
		}

		/// <summary>
		/// Computer details come first, then NIC details. Each call catches its own errors, so a
		/// failure in one never drops the other's items.
		/// </summary>
		private List<ParamItem> ExtractAll()
		{
 
		  List<ParamItem> retVal = new List<ParamItem>();

          retVal.AddRange(ExtractCompDetails());
			retVal.AddRange(ExtractNetworkInterfaces());

			return retVal;
		}

		/// <summary>
		/// Emits per-row computer items, then users, local groups and the DNS suffix. A failure
		/// such as a non-numeric DomainRole, or a role outside 0 to 5, jumps to the catch and skips
		/// everything after it, including the user and group queries.
		/// </summary>
		private List<ParamItem> ExtractCompDetails()
		{
			List<ParamItem> retVal = new List<ParamItem>();
			try
			{
				
				DataTable tb = cache[ComputerSystemClass];

				// These defaults survive when the table has no rows: role -1 keeps the user query
				// on compName, which is then empty.
				int curRole=-1;
				string compUserName="";
				string compName="";
				string DNSHostName = "";

				foreach (DataRow row in tb.Rows)
				{
					compUserName = row["UserName"].ToString();
					compName = row["Name"].ToString();

					retVal.Add(new ParamItem("Network", "Computer Name",compName));

					retVal.Add(new ParamItem("OtherNetwork", "User Name", compUserName));

					// DNSHostName is read in its own try, so a missing column drops only that one
					// item.
					try
					{
						DNSHostName = row["DNSHostName"].ToString();
						retVal.Add(new ParamItem("Network", "DNSHostName", DNSHostName));
					}
					catch
					{}

					

					curRole = int.Parse(row["DomainRole"].ToString());

					// For roles 0 and 2, the Domain item reports the computer's own name instead
					// of the Domain column.
					if(curRole ==0 || curRole ==2) // Standalone or server
					{
						retVal.Add(new ParamItem("Network", "Domain",row["Name"].ToString())); 
					}
					else
					{
						retVal.Add(new ParamItem("Network", "Domain",row["Domain"].ToString())); 
					}
					retVal.Add(new ParamItem("OtherNetwork", "Domain Role",domainRolesTable[curRole].ToString())); 
				} 
                // compUserName, compName and curRole hold the values from the last row of the
                // loop.
                int index = compUserName.IndexOf('\\');
                string name = compName;

                if (curRole > 3)
                {
                	// this is a domain controller
                	name = index == -1 ? compName : compUserName.Substring(0, index);
                }


                // Users are queried under the chosen name, but groups always use compName.
                retVal.AddRange(GetUsers(name));
                retVal.AddRange(GetLocalGroups(compName));
                retVal.AddRange(GetNetworkSuffix());
            }
            catch (Exception e)
            {
                Logger.Error("Failed to extract some Network details",e);
            }
            return retVal;
        }

        /// <summary>
        /// Escapes text for a double-quoted WQL literal. Backslashes are doubled first, then quotes
        /// get a backslash, so a\"b becomes a\\\"b. Reversing the order would double the
        /// backslashes just added for quotes. A null value is returned as is.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            if (value == null)
                return value;
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Lists the accounts whose Domain equals the given name. Each account gives three items
        /// keyed by its name: the enabled flag, Status and SID. Markers are added for the built-in
        /// Administrator and for IUSR_ accounts.
        /// </summary>
        private List<ParamItem> GetUsers(string domain)
        {
            List<ParamItem> retVal = new List<ParamItem>();
            try
            {
                string where = "Domain= \"" + EscapeWqlString(domain) + "\"";

                DataTable tb = cache[new WMITableKey(UserAccountsClass, where)];

                string iuserStatus = "Enabled";
                bool foundIUser = false;

                string status = "";

                foreach (DataRow row in tb.Rows)
                {
                    // Only the exact text "True" counts as disabled; any other value, including an
                    // empty one, is reported as Enabled.
                    if (row["Disabled"].ToString() == "True")
                        status =  "Disabled";
                    else
                        status =  "Enabled";

                    retVal.Add(new ParamItem("LocalUsers", row["Name"].ToString(), status));
					retVal.Add(new ParamItem("LocalUsers", row["Name"].ToString()+" Status", row["Status"].ToString()));
					retVal.Add(new ParamItem("LocalUsers", row["Name"].ToString()+" SID", row["SID"].ToString()));

                    // An SID ending in -500 marks the built-in Administrator, so the account is
                    // found even if it has been renamed.
                    if (row["SID"].ToString().EndsWith("-500")) //Administrator
                    {
                        retVal.Add(new ParamItem("LocalUsers", "Build In Administrator", row["Name"].ToString()));
                    }
                    // Matches IUSR_ anywhere in the name, case-sensitively. Any disabled match
                    // sets the summary to Disabled, and it never goes back to Enabled. So with two
                    // matching accounts, one of them disabled, the item reads Disabled.
                    if (row["Name"].ToString().IndexOf("IUSR_") != -1)
                    {


                        if (row["Disabled"].ToString() == "True")
                            iuserStatus = "Disabled";
                        foundIUser = true;
                    }
                }

                // The IUser item appears only if at least one matching account exists.
                if (foundIUser)
                    retVal.Add(new ParamItem("LocalUsers", "IUser", iuserStatus));
            }
            catch (Exception e)
            {
                Logger.Error("Failed to extract user detailes",e);
            }
            return retVal;
        }

        /// <summary>
        /// Lists the groups whose Domain equals the computer name, one item per group. A Status of
        /// exactly "OK" reads as Enabled; any other value reads as Disabled.
        /// </summary>
        private List<ParamItem> GetLocalGroups(string computerName)
        {
            List<ParamItem> retVal = new List<ParamItem>();
            try
            {
                string where = "Domain= \"" + EscapeWqlString(computerName) + "\"";

                DataTable tb = cache[new WMITableKey(GroupsClass,where)];
                string status="";
                foreach (DataRow row in tb.Rows)
                {
                    if (row["Status"].ToString() =="OK")
                        status = "Enabled";
                    else
                        status = "Disabled";
                
                    retVal.Add(new ParamItem("LocalGroups", row["Name"].ToString(),status));
               

                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to extract slocal group details",e);
            }
            return retVal;
        }

        private List<ParamItem> ExtractNetworkInterfaces()
        {
        
        	// networkCounter numbers accepted adapters from 1 in table order, and networkIDs lists
        	// those numbers, e.g. "1;2;" for two adapters. NetMacAddress maps a bare MAC to its
        	// adapter number, and MAC plus a suffix to that adapter's PNPDeviceID,
        	// NetConnectionStatus or NetConnectionID. ConfigurationParams holds values keyed by
        	// SettingID plus a field name.
        	string networkIDs="";
        	int networkCounter = 0;
        	Dictionary <string, string> NetMacAddress =  new Dictionary <string, string>();
        	Dictionary <string, string> ConfigurationParams =  new Dictionary <string, string>();
        	List<ParamItem> retVal = new List<ParamItem>();
        
            try
            {

                DataTable NetworkInterfacesTable = cache[new WMITableKey(NetworkAdaptersClass)];

                foreach (DataRow NetworkInterfaceEntry in NetworkInterfacesTable.Rows)
                {
                    try
                    {
                    	// An empty value, whether the column is missing or blank, is treated like
                    	// "True".
                    	string PhysicalAdapterString = string.Empty;
                    	try
                    	{
                    		PhysicalAdapterString =  NetworkInterfaceEntry[PhysicalAdapter].ToString();
                    	}
                    	catch(Exception ex)
                    	{
                    		Logger.Debug("Failed to get physical adapter with exception "+ ex.Message);
                    	}
                    	
						// An adapter counts only if it is physical or unknown, has a PNPDeviceID,
						// and that ID does not start with "ROOT", which excludes root-enumerated
						// devices.
						if ((( string.IsNullOrEmpty(PhysicalAdapterString) || PhysicalAdapterString == "True"))
                            && NetworkInterfaceEntry["PNPDeviceID"] != System.DBNull.Value && !NetworkInterfaceEntry["PNPDeviceID"].ToString().StartsWith("ROOT"))
                        {
                            // The counter rises before any further read, so an exception later in
                            // this row still uses up this number.
                            networkCounter++;
                            networkIDs = networkIDs + networkCounter.ToString() + ";";
                            retVal.Add(new ParamItem("NIC" + networkCounter.ToString(), "Description", NetworkInterfaceEntry["Description"].ToString())); // CR - bug 9879
                            retVal.Add(new ParamItem("NIC" + networkCounter.ToString(), "PNPDeviceID", NetworkInterfaceEntry["PNPDeviceID"].ToString())); // CR - bug 9879

                            string macAddress = string.Empty;
                            try
                            {
                            	macAddress = NetworkInterfaceEntry["MACAddress"].ToString();
                            }
                            
                            catch(Exception ex)
                            {
                            	Logger.Debug("Failed to get Mac Address with exception "+ ex.Message);
                            	
                            }
                           
                            Logger.Debug("Found Mac Address: " +macAddress);
                            
                            // Adapters without a MAC still get NIC items but no dictionary
                            // entries, so phase two can never match their configuration.
                            if (macAddress != string.Empty)
                            {
                                // Dictionary.Add throws on a duplicate MAC, and the row's catch
                                // logs it. A second adapter with the same MAC keeps its NIC
                                // number, but its MAC still points to the first adapter.
                                NetMacAddress.Add(macAddress + "PNPDeviceID", NetworkInterfaceEntry["PNPDeviceID"].ToString());  // CR - bug 9879
                            	NetMacAddress.Add(macAddress, networkCounter.ToString());
							
							    // Status and connection ID are optional: each has its own catch,
							    // so a missing column drops only that key.
							    try
							    {
                                    NetMacAddress.Add(macAddress + "NetConnectionStatus", NetworkInterfaceEntry["NetConnectionStatus"].ToString());  // CR - bug 9879   
							    }
							    catch(Exception ex)
							    {
							    	Logger.Debug("Failed to get NetConnectionStatus with exception "+ ex.Message);
							    }
							    

                                try
                                {
                                    NetMacAddress.Add(macAddress + "NetConnectionID", NetworkInterfaceEntry["NetConnectionID"].ToString());  // CR - bug 9879
                                }
							    catch(Exception ex)
							    {
							    	Logger.Debug("Failed to get NetConnectionID with exception "+ ex.Message);
							    }
                            }
                        }
                        else
                        {
                        	Logger.Debug("Current adapter is not a physical one physicalAdapter="+PhysicalAdapterString);
                        }
                    }

                    catch (Exception e)
                    {
            
                        Logger.Error("Network adapter Exception:",e);
                    }
                }

				//write detector number of nics
                retVal.Add(new ParamItem("Network", "Number of NIC's", networkCounter.ToString()));
                retVal.Add(new ParamItem("Network", "Network IDs", networkIDs));


                // parse network configuration settings 
                string where = "IPEnabled=TRUE";
                // Querying IPEnabled TRUE and FALSE separately, then merging the two tables,
                // collects configuration rows of both kinds into NetworkConfigTable.
                DataTable NetworkConfigTable = cache[new WMITableKey( NetworkAdapterConfigurationClass,where)];
                // parse network configuration settings 
                
                where = "IPEnabled=FALSE";
                
                DataTable NetworkConfigTable2 = cache[new WMITableKey( NetworkAdapterConfigurationClass,where)];
                NetworkConfigTable.Merge(NetworkConfigTable2);

                string NetConnectionStatus = string.Empty;
                // Becomes true once any written-out adapter has a static IP while connected, and
                // stays true for all later adapters.
                bool nonDHCPInUse = false;
                
                foreach (DataRow NetworkInterfaceEntry in NetworkConfigTable.Rows)
                {
                    //CR - bug 9879
                	string curMacAddress = NetworkInterfaceEntry["MACAddress"].ToString();
                	Logger.Debug("Checking MAC Address : "+curMacAddress);
                    // Only configurations whose MAC was recorded in phase one are considered.
                    if (NetMacAddress.ContainsKey(curMacAddress))
                    {
                        try
                        {
                        	
                        	string settingId =NetworkInterfaceEntry["SettingID"].ToString(); 
                        	
                        	// An empty connection name means the registry did not confirm this
                        	// configuration belongs to the adapter, so nothing is stored for it.
                        	string connectionName = GetConnectionName(NetMacAddress[curMacAddress + "PNPDeviceID"].ToString(), NetworkInterfaceEntry["SettingID"].ToString());
                        	Logger.Debug("Checking connectionName : "+connectionName);
                        	if (connectionName != string.Empty)
                            {
								// The bare MAC key marks this MAC as configured. A second
								// configuration row with the same MAC, or a repeated SettingID,
								// makes an Add throw. The catch below logs it, so only the first
								// such row is stored.
								ConfigurationParams.Add(curMacAddress, curMacAddress);
								ConfigurationParams.Add(settingId + "Macaddress", curMacAddress);
								ConfigurationParams.Add(settingId + "InterfaceID", NetMacAddress[curMacAddress].ToString());
								ConfigurationParams.Add(settingId + "IPAddress", NetworkInterfaceEntry["IPAddress"].ToString());
								ConfigurationParams.Add(settingId + "IPSubnet", NetworkInterfaceEntry["IPSubnet"].ToString());
								ConfigurationParams.Add(settingId + "DefaultIPGateway", NetworkInterfaceEntry["DefaultIPGateway"].ToString());
								ConfigurationParams.Add(settingId + "DNSServerSearchOrder", NetworkInterfaceEntry["DNSServerSearchOrder"].ToString());
								ConfigurationParams.Add(settingId + "Connection Name", connectionName);
								
								// A status key that failed in phase one is logged here without
								// losing the DHCP entry that follows.
								try
								{
									ConfigurationParams.Add(settingId + "NetConnectionStatus", NetMacAddress[curMacAddress + "NetConnectionStatus"].ToString()); // CR - bug 9879
								}
								catch(Exception e)
								{
									Logger.Error("ConfigurationParams addition Exception:",e);
								}
								
								ConfigurationParams.Add(settingId + "DHCP", NetworkInterfaceEntry["DHCPEnabled"].ToString());
							} else Logger.Debug("Checking connectionName was empty - continue to the next adapter");
                        }
                        catch (Exception e)
                        {
                            Logger.Error(string.Format("Cannot get NIC MAC Address {0} information", curMacAddress), e);
                        }
                    }
                }
				

                // tmpNetId holds the current adapter number, and tmpMac holds its DHCPEnabled
                // text.
                string tmpNetId = string.Empty;
                string tmpMac = string.Empty;
                // Adapters are written out in the order their SettingIDs appear in these Bind
                // values. Configured adapters that do not appear here produce no NIC settings.
                string[] keyValue = (string[]) CommonUtils.GetRegValue("SYSTEM\\CurrentControlSet\\Services\\NetBT\\Linkage", "Bind");
				

		      foreach (string BindValue in keyValue)
		      {
                  Logger.Debug("Chrcking configiration ID : "+BindValue);
		        string tmpBindValue= string.Empty; // CR - bug 9879
                if (BindValue != string.Empty)
                {
                	// The text from the first '{' onward is taken as the SettingID. A value
                	// without '{' makes Substring throw, and the outer catch then ends the whole
                	// loop. An empty value keeps "" and fails the lookup below.
                	tmpBindValue = BindValue.Substring(BindValue.IndexOf("{"));
                	Logger.Debug("settingId is :"+tmpBindValue);
                }
				
                // Check if the interface was parsed and exists in configuration 


		        if (ConfigurationParams.ContainsKey(tmpBindValue+("Macaddress")))
		        {
                    // Also requires the MAC stored for this SettingID to have its bare-MAC key,
                    // which was added together with it in phase two.
                    if (ConfigurationParams.ContainsKey(ConfigurationParams[tmpBindValue + "Macaddress"]))
                    {
                        // Check if the interface mac exists
						tmpNetId = ConfigurationParams[tmpBindValue + "InterfaceID"].ToString();
						retVal.Add(new ParamItem("NIC" + tmpNetId, "Connection Name", ConfigurationParams[tmpBindValue + "Connection Name"].ToString()));  // CR - bug 9879
 		                retVal.Add(new ParamItem("NIC" + tmpNetId, "Adapter ID", ConfigurationParams[tmpBindValue + "InterfaceID"].ToString()));  // CR - bug 9879
                        retVal.Add(new ParamItem("NIC" + tmpNetId, "MAC Address", ConfigurationParams[tmpBindValue + "Macaddress"].ToString()));  // CR - bug 9879
						// Multi-valued fields are split on ';' and written as numbered items by
						// CreateArray.
						retVal.AddRange(CreateArray(ConfigurationParams[tmpBindValue + "IPAddress"].ToString().Split(';'), "NIC" + tmpNetId, "IPAddress"));  // CR - bug 9879
						retVal.AddRange(CreateArray(ConfigurationParams[tmpBindValue + "IPSubnet"].ToString().Split(';'), "NIC" + tmpNetId, "Subnet Mask"));  // CR - bug 9879
						retVal.AddRange(CreateArray(ConfigurationParams[tmpBindValue + "DefaultIPGateway"].ToString().Split(';'), "NIC" + tmpNetId, "Default Gateway"));  // CR - bug 9879
						retVal.AddRange(CreateArray(ConfigurationParams[tmpBindValue + "DNSServerSearchOrder"].ToString().Split(';'), "NIC" + tmpNetId, "DNS Server Search Order"));  // CR - bug 9879

						tmpMac = ConfigurationParams[tmpBindValue + "DHCP"].ToString();
                        retVal.Add(new ParamItem("NIC" + tmpNetId, "DHCP", tmpMac));  // CR - bug 9879

						// If the status key is missing, NetConnectionStatus keeps the previous
						// adapter's value, or empty for the first adapter.
						try
						{
							NetConnectionStatus = ConfigurationParams[tmpBindValue + "NetConnectionStatus"].ToString(); // CR - bug 9879
						}catch{}
						
						retVal.Add(new ParamItem("NIC" + tmpNetId, "Active", NetConnectionStatus));  // CR - bug 9879
						// Network ID reverses the adapter numbering: with 3 adapters, NIC1 gets 3
						// and NIC3 gets 1.
						retVal.Add(new ParamItem("NIC" + tmpNetId, "Network ID",(networkCounter + 1 - int.Parse(tmpNetId.ToString())).ToString()));  // CR - bug 9879

   						// An adapter with an IP address, NetConnectionStatus "2" (connected) and DHCP
   						// off marks a static IP in use.
   						if (ConfigurationParams[tmpBindValue + "IPAddress"].ToString() != string.Empty && tmpMac.ToLower(CultureInfo.InvariantCulture) == "false" && NetConnectionStatus == "2")  // CR - bug 9879
                            nonDHCPInUse = true;

                        // Added once per adapter written out, so the section can hold several such
                        // items; each one reflects whether any adapter so far qualified.
                        retVal.Add(new ParamItem("Network", "Active NIC with Static IP", nonDHCPInUse.ToString()));
                    }
                    else
                    {
                        Logger.Debug("ConfigurationParams is not containing : "+ConfigurationParams[tmpBindValue + "Macaddress"] );
                    }
		        }
		        else
		        {
		           Logger.Debug("ConfigurationParams is not containing : "+tmpBindValue + "Macaddress"); 
		        }
		      }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to extract Network Controller details", ex);
            }
			return retVal;
		}
		
		/// <summary>
		/// Turns the values into items named param0, param1 and so on by position. Empty entries
		/// are skipped but still use up their index, so "a;;b" gives IPAddress0=a and IPAddress2=b.
		/// A null or empty array gives an empty list.
		/// </summary>
		private List<ParamItem> CreateArray(object [] inputArr, string section, string param)
	    {
	    	List<ParamItem> retVal= new List<ParamItem>();
	    	if (inputArr != null)
	    	{
	        	if (inputArr.Length != 0)
	        	{
	            	for (int i = 0; i < inputArr.Length; i++)
	            	{
	            		if (inputArr[i].ToString().Length != 0)
	            			retVal.Add(new ParamItem(section, param+ i.ToString(), inputArr[i].ToString()));
	        		}
	    		}
	    	}
	    	return retVal;
	    }


		/// <summary>
		/// Reads the adapter's ClassGUID from its Enum key, then the Connection key under that
		/// class and configuration ID. It returns that key's Name only when its PnpInstanceID
		/// equals pnpID exactly, case-sensitively. On a mismatch or any exception it returns empty,
		/// which makes phase two skip the adapter.
		/// </summary>
		private string GetConnectionName(string pnpID, string configurationId)
		{
			string retVal = string.Empty;
			try
			{
				string regKey = string.Format("SYSTEM\\CurrentControlSet\\Enum\\{0}", pnpID); 
				
				string classGuid = (string)CommonUtils.GetRegValue( regKey, "ClassGUID");  // CR - bug 9879

				string retVal1 = (string)CommonUtils.GetRegValue(string.Format("SYSTEM\\CurrentControlSet\\Control\\Network\\{0}\\{1}\\Connection",classGuid,configurationId), "PnpInstanceID");  // CR - bug 9879

                if (pnpID == retVal1)
                    retVal = (string)CommonUtils.GetRegValue(string.Format("SYSTEM\\CurrentControlSet\\Control\\Network\\{0}\\{1}\\Connection", classGuid, configurationId), "Name");  // CR - bug 9879
			}
			catch{}
			return retVal;
		}


		/// <summary>
		/// Reads the Tcpip SearchList and dhcpDomain values. Both items are added only after both
		/// reads succeed, so an exception in either read skips both and is logged as a warning.
		/// </summary>
		private List<ParamItem> GetNetworkSuffix()
		{
            List<ParamItem> retVal = new List<ParamItem>();
		    try
            {
            
               Logger.Debug("get Suffix inforamtion" );

               string tmpValue = ((object)CommonUtils.GetRegValue("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters", "SearchList")).ToString();
               string tmpValue2 = ((object)CommonUtils.GetRegValue("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters", "dhcpDomain")).ToString();

               retVal.Add(new ParamItem("Network", "Suffix", tmpValue));
               retVal.Add(new ParamItem("Network", "dhcpDomain", tmpValue2));
               
            }
            catch
            {
                Logger.Warn("Failed to get suffix params");
            }
            return retVal;
		}
		
		
  
	}
}
