using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Used to keep track of arbitrary texts value-pairs used throughout the system,
    /// </summary>
    public class Settings : IdObject
    {
        /// <summary>
        /// Class settings represent a key value pair.
        /// </summary>
        public virtual string Key { get; set; }
        public virtual string Value { get; set; }

        /// <summary>
        /// Look for a setting by key, return the value. If not found return default value.
        /// </summary>
        public static string GetValue(string key, ISession session, string defaultValue = null)
        {
            // UniqueResult throws if more than one setting shares the key.
            var setting = session.CreateCriteria<Settings>().Add(Restrictions.Eq("Key", key)).UniqueResult<Settings>();

            return setting == null ? defaultValue : setting.Value;
        }

        /// <summary>
        /// Expects the key to exist already; a missing key throws instead of creating it. The
        /// change is saved by the session's flush.
        /// </summary>
        public static void SetValue(string key, string value, ISession session)
        {
            session.CreateCriteria<Settings>().Add(Restrictions.Eq("Key", key)).UniqueResult<Settings>().Value = value;
        }

        /// <summary>
        /// Leaves an existing value alone unless overwrite is set.
        /// </summary>
        public static void CreateSetting(string key, string value, ISession session, bool overwrite=false)
        {
            var setting = session.CreateCriteria<Settings>().Add(Restrictions.Eq("Key", key)).UniqueResult<Settings>();
            if (setting == null)
            {
                setting = new Settings { Key = key, Value = value };
                session.Save(setting);
            }
            else if(overwrite)
            {
                setting.Value = value;
                session.Save(setting);
            }
        }
    }
}
