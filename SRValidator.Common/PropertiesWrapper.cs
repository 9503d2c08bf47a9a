/*
 * Keeps the host's property dictionary in a field set once at construction, holding the caller's
 * own instance rather than a copy.
 */
using System.Collections.Generic;
using Rinst.Interfaces;

namespace Syravex.Impact360.SRValidator.Common
{
    /// <summary>The host properties a plug-in was given.</summary>
    public class PropertiesWrapper
    {
        readonly Dictionary<string, Property> properties;

        public PropertiesWrapper(Dictionary<string, Property> properties)
        {
            this.properties = properties;
        }
    }
}
