/*
 * Configuration section that exposes the Environments collection, read from the element of that
 * name.
 */
using System.Configuration;

namespace Jallatix.WebAgent.Core
{
    public class Connections : ConfigurationSection
    {
        [ConfigurationProperty("Environments")]
        [ConfigurationCollection(typeof(Environments))]
        public Environments Environments
        {
            get { return (Environments)this["Environments"]; }
        }
    }
}
