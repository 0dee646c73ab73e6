/*
 * Collection of environment entries keyed by name. Entries can be reached by position, by name, or
 * by EnvironmentType, where the enum's name is used as the key.
 */
using System.Configuration;
using Jallatix.WebAgent.Objects.Request;

namespace Jallatix.WebAgent.Core
{
    public class Environments : ConfigurationElementCollection
    {
        public new EnvironmentConfiguration this[int index]
        {
            get { return (EnvironmentConfiguration)BaseGet(index); }
            set
            {
                // Setting by index removes any existing entry first, so the new one takes that
                // position.
                if (BaseGet(index) != null)
                    BaseRemoveAt(index);
                BaseAdd(index, value);
            }
        }

        public EnvironmentConfiguration this[EnvironmentType env]
        {
            get { return this[env.ToString()]; }
            set { this[env.ToString()] = value; }
        }

        public new EnvironmentConfiguration this[string envName]
        {
            get { return (EnvironmentConfiguration)BaseGet(envName); }
            set
            {
                // Setting by name drops any entry with that name and then appends the new one at
                // the end, not in the old entry's position.
                if (BaseGet(envName) != null)
                    BaseRemoveAt(BaseIndexOf(BaseGet(envName)));
                BaseAdd(value);
            }
        }

        protected override EnvironmentConfiguration CreateNewElement()
        {
            return new EnvironmentConfiguration();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Name is the key, which is what lets the string and enum indexers find entries.
            return ((EnvironmentConfiguration)element).Name;
        }
    }
}
