/*
 * Carries an Uninstall entry's GUID, version, display name and publisher from
 * IsComponentAlreadyInstalled.
 */
using System;

namespace Syravex.Impact360.HFR_Common
{
	public class InstalledComponent
	{
		public string Version { get; set; }
		public string DisplayName { get; set; }
		public string Guid { get; set; }
        public string Publisher { get; set; }
	}
}
