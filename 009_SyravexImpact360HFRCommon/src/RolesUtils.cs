/*
 * Reads the active server roles from the XML file at FileUtils.ActiveRolesXml and answers whether
 * a given role is among them. IsRoleActive reloads the file on every call, so nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Syravex.Impact360.SRValidator.Common;

namespace Syravex.Impact360.HFR_Common
{
    public enum BundleType
    {
        SP,
        HFR,
        MINOR,
        MAJOR,
        PAT,
        UpgradeKit,
        NewInstall
    };

    public class RolesUtils
    {
        public static List<string> Get_EM_ActiveRoles()
        {
            var retVal = new List<string>();
            string activeRolesPath = FileUtils.ActiveRolesXml;
            if (!File.Exists(activeRolesPath))
            {
                Trace.WriteLine(string.Format("Get_EM_ActiveRoles. File {0} doesn't exist", activeRolesPath));
                return retVal;
            }
            var doc = new XmlDocument();
            // Clearing XmlResolver stops the loader from fetching external DTDs or entities the
            // file references.
            doc.XmlResolver = null;
            doc.Load(activeRolesPath);
            // Only the first ServerRoles element is read; its direct ServerRole children, matched
            // ignoring case, add their non-empty name attributes, duplicates included.
            XmlNodeList serverRoles = doc.GetElementsByTagName("ServerRoles");
            if (serverRoles.Count > 0)
            {
                foreach (XmlNode node in serverRoles.Item(0).ChildNodes)
                {
                    var el = node as XmlElement;
                    if (el != null && 0 == string.Compare("ServerRole", el.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var roleName = el.GetAttribute("name");
                        if (!string.IsNullOrEmpty(roleName))
                        {
                            retVal.Add(roleName);
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Compares ignoring case; a missing file gives an empty list and so false.
        /// </summary>
        public static bool IsRoleActive(string role)
        {
            List<string> activeRoles = Get_EM_ActiveRoles();
            Trace.WriteLine(string.Format("EM has {0} active roles ", activeRoles.Count));
            foreach (var activeRole in activeRoles)
            {
                if (string.Compare(activeRole, role, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
