/*
 * Finds the highest-versioned "Windows Server Hosting" entry in the 32-bit uninstall registry
 * view, runs its installer quietly, then edits IIS configuration so the ASP.NET Core module V2 is
 * declared and the old AspNetCoreModule entry is removed from the default site's web.config. Main
 * does this in a fixed order: registry scan, installer run, applicationHost.config edit,
 * web.config edit. Each step is logged to a text file in the Windows temp folder. IsMissing writes
 * to the same static log, so it is only called while that writer is open.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace RepairWindowsHosting
{
	// This software check the hosting bundle install and fix it if broken


	class Program
	{
		/// <summary>
		/// Opened at the start of Main and closed on the early return or at the end; Flush calls
		/// push entries to disk before steps that may throw.
		/// </summary>
		private static StreamWriter _swLog;
		static void Main(string[] args)
		{

			string sLogFile = Path.Combine(Environment.GetEnvironmentVariable("windir"), "Temp\\RepairWindowsHostingLog.txt");

			_swLog = new StreamWriter(sLogFile);

			string sUninstallString = "";

			_swLog.WriteLine("Start search uninstall registry keys");
            _swLog.Flush();
			string registryKey = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
			var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKey);

			int iCpt = 0;
			Version verHosting = new Version("8.0.0.0");
			foreach (var subkeyName in k.GetSubKeyNames())
			{
				// A key without DisplayName, DisplayVersion or UninstallString, or with an
				// unparsable version, throws and is skipped by the empty catch; a bad version is
				// hit after iCpt was already incremented.
				try
				{
					using (var subkey = k.OpenSubKey(subkeyName))
					{
						if (subkey == null)
							continue;
						var sDisplayName = subkey.GetValue("DisplayName").ToString();
						if (sDisplayName.EndsWith(" - Windows Server Hosting"))
						{
							iCpt++;
							_swLog.WriteLine("Found " + sDisplayName);
							Version verBundle = new Version(subkey.GetValue("DisplayVersion").ToString());
							_swLog.WriteLine("It's display version is " + verBundle.ToString() + " , current max is " + verHosting.ToString());
							if (verBundle > verHosting)
							{
								_swLog.WriteLine("Current version is higher than max, save uninstall string");
                                _swLog.Flush();
								string sBundleUninstallString = subkey.GetValue("UninstallString").ToString();
								// Drops the last space-separated token so only the executable path
								// remains. If the string has no space, LastIndexOf gives -1,
								// Substring throws, and the empty catch skips that key before the
								// max version and the uninstall string change.
								int i = sBundleUninstallString.LastIndexOf(' ');
								sUninstallString = sBundleUninstallString.Substring(0, i);
								verHosting = verBundle;
							}
						}
					}
				}
				catch
				{
				}
			}


			k.Close();
			// Counts every key whose name matched, so this line is logged for any count other than
			// one, zero included.
			if (iCpt != 1)
			{
				_swLog.WriteLine("Warning, more than one windows hosting version was found");
			}

			_swLog.WriteLine("Uninstall string for repair action (after cleaning) " + sUninstallString);
			// Empty here means no key passed the version test with a usable uninstall string.
			if (sUninstallString == "")
			{
				_swLog.WriteLine("No windows hosting version to repair was found");
				_swLog.Close();
				return;
			}

			_swLog.WriteLine("Running repair");
            _swLog.Flush();
			var p = new System.Diagnostics.Process();
			p.StartInfo.FileName = sUninstallString;
			p.StartInfo.Arguments = "/quiet /norestart";
			p.StartInfo.RedirectStandardOutput = true;
			// Must be false for RedirectStandardOutput to be allowed.
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.CreateNoWindow = true;


			p.Start();
			// Draining output before WaitForExit keeps the child from blocking on a full pipe.
			p.StandardOutput.ReadToEnd();
			p.WaitForExit();

			string sApplicationHost = Environment.ExpandEnvironmentVariables("%windir%\\System32\\inetsrv\\config\\applicationHost.config");
			if (File.Exists(sApplicationHost))
			{
				_swLog.WriteLine("Updating " + sApplicationHost);
                _swLog.Flush();
				StreamReader oStreamReader = new StreamReader(sApplicationHost);
				// The raw text feeds IsMissing's exact substring checks, so a tag with other
				// spacing or attribute order counts as missing and is added again.
				string sContent = oStreamReader.ReadToEnd();
				oStreamReader.Close();

				XmlDocument oApplicationHostXmlDoc = new XmlDocument();
				oApplicationHostXmlDoc.Load(sApplicationHost);

				XmlNode oApplicationHostXmlDocRootNode = oApplicationHostXmlDoc.DocumentElement;
				string sTestValue = "<section name=\"aspNetCore\" overrideModeDefault=\"Allow\" />";
				if (IsMissing(sContent, sTestValue))
				{
					XmlElement SectionNode = oApplicationHostXmlDoc.CreateElement("section");
					SectionNode.SetAttribute("name", "aspNetCore");
					SectionNode.SetAttribute("overrideModeDefault", "Allow");
					// If no such sectionGroup exists, AppendChild on the null result throws and
					// the file is never saved.
					XmlNode aspNetCoreXmlNode = oApplicationHostXmlDocRootNode.SelectSingleNode("//sectionGroup[@name='system.webServer']");
					aspNetCoreXmlNode.AppendChild(SectionNode);
				}
				sTestValue = "<add name=\"AspNetCoreModuleV2\" image=\"%ProgramFiles%\\IIS\\Asp.Net Core Module\\V2\\aspnetcorev2.dll\" />";
				if (IsMissing(sContent, sTestValue))
				{
					XmlElement ModuleNode = oApplicationHostXmlDoc.CreateElement("add");
					ModuleNode.SetAttribute("name", "AspNetCoreModuleV2");
					ModuleNode.SetAttribute("image", "%ProgramFiles%\\IIS\\Asp.Net Core Module\\V2\\aspnetcorev2.dll");
					XmlNode globalModulesXmlNode = 
						oApplicationHostXmlDocRootNode.SelectSingleNode("//globalModules[1]");
					globalModulesXmlNode.AppendChild(ModuleNode);
				}
				sTestValue = "<add name=\"AspNetCoreModuleV2\" />";
				if (IsMissing(sContent, sTestValue))
				{
					XmlElement ModuleNode = oApplicationHostXmlDoc.CreateElement("add");
					ModuleNode.SetAttribute("name", "AspNetCoreModuleV2");

					XmlNode modulesXmlNode = 
						oApplicationHostXmlDocRootNode.SelectSingleNode("//modules[1]");
					modulesXmlNode.AppendChild(ModuleNode);
				}

				// Saved once after all three checks, so the file is rewritten even when nothing
				// was added.
				oApplicationHostXmlDoc.Save(sApplicationHost);
			}
			else
				_swLog.WriteLine("Failed to find " + sApplicationHost);


			string sWebConfig = Environment.ExpandEnvironmentVariables("%SystemDrive%\\inetpub\\wwwroot\\web.config");
			if (File.Exists(sWebConfig))
			{
				_swLog.WriteLine("Updating " + sWebConfig);
                _swLog.Flush();
				StreamReader oStreamReader = new StreamReader(sWebConfig);
				string sContent = oStreamReader.ReadToEnd();
				oStreamReader.Close();
				// Longest form first: the indented line with its newline, then without the
				// newline, then the bare tag anywhere. The V2 entry has another name and is left
				// untouched.
				sContent = sContent.Replace("      <add name=\"AspNetCoreModule\" />" + Environment.NewLine, "");
				sContent = sContent.Replace("      <add name=\"AspNetCoreModule\" />", "");
				sContent = sContent.Replace("<add name=\"AspNetCoreModule\" />", "");
				// Rewritten as UTF-8 without a byte order mark, so an ASCII file keeps its bytes.
				StreamWriter oStreamWriter = new StreamWriter(sWebConfig, false, new UTF8Encoding(false));
				oStreamWriter.Write(sContent);
				oStreamWriter.Close();
			}
			else
				_swLog.WriteLine("Failed to find " + sWebConfig);

			_swLog.WriteLine("Finish successfully!");
            _swLog.Flush();
            _swLog.Close();
		}

		/// <summary>
		/// Returns true and logs when the exact text is absent; a match at offset 0 counts as
		/// present.
		/// </summary>
		private static bool IsMissing(string content, string sSearch)
		{
			var iOffset = content.IndexOf(sSearch);
			if (iOffset < 0)
			{
				_swLog.WriteLine("The XML tag " + sSearch + " is missing and will be added");
                _swLog.Flush();
				return true;
			}
			else
				return false;
		}
	}
}
