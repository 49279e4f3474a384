using System;
using System.Collections.Generic;
using System.Linq;
using ValdeRo.Config;
using NHibernate;

namespace ValdeRo.Model.NH
{
    public class OnPremSetting
    {
        public OnPremSetting()
        {
            CreatedOn = DateTime.UtcNow;
        }

        public virtual string SettingKey { get; set; }

        public virtual string SettingValue { get; set; }

        public virtual DateTime ModifiedOn { get; set; }

        public virtual DateTime CreatedOn { get; set; }

        public static IList<OnPremSetting> GetAll(ISession session)
        {
            var settings = session.QueryOver<OnPremSetting>().List();
            return settings;
        }

        /// <summary>
        /// Syncs a list of keys with their values to the database. If keys aren't already in the DB, they're inserted.
        /// If <paramref name="deleteMissing"/> is true, then settings in the DB that aren't in the list are deleted. If false,
        /// they're left alone.
        /// </summary>
        /// <param name="newValues">A mapping of setting keys to values</param>
        /// <param name="deleteMissing">If true, delete settings in the DB not found in newValues</param>
        public static void SyncSettings(ISession session, IDictionary<string, string> newValues, bool deleteMissing = false)
        {
            var settings = GetAll(session);

            // Assumes keys are unique in the table; a duplicate SettingKey makes ToDictionary
            // throw before anything is changed.
            var currentSettings = settings.ToDictionary(x => x.SettingKey, x => x);

            // First update settings that exist
            var existingKeys = currentSettings.Where(x => newValues.ContainsKey(x.Key));
            foreach (var kvp in existingKeys) {
                // Existing rows are changed in place and rely on the session to flush them; no
                // explicit Save or Update is made.
                kvp.Value.SettingValue = newValues[kvp.Key];
                kvp.Value.ModifiedOn = DateTime.UtcNow;
            }

            // Then add settings that didn't exist
            var keysToAdd = newValues.Where(x => !currentSettings.ContainsKey(x.Key)).ToList();
            if (keysToAdd.Count > 0) {
                foreach (var kvp in keysToAdd) {
                    // New rows get CreatedOn from the constructor and ModifiedOn here, both in
                    // UTC.
                    session.Save(new OnPremSetting() {SettingKey = kvp.Key, SettingValue = kvp.Value, ModifiedOn = DateTime.UtcNow});
                }
            }

            // And if requested, delete settings in the DB that aren't in our list
            if (deleteMissing) {
                // ToList takes a snapshot before deleting, so deletes don't run while the query
                // over currentSettings is still being enumerated.
                var keysToDelete = currentSettings.Where(x => !newValues.ContainsKey(x.Key)).ToList();
                foreach (var kvp in keysToDelete) {
                    session.Delete(kvp.Value);
                }
            }
        }

        public static void ClearSettings(ISession session, IList<string> keys)
        {
            // Loads every setting and filters in memory; keys absent from the table are ignored,
            // and deletes take effect when the session flushes.
            var settings = GetAll(session).ToDictionary(x => x.SettingKey, x=> x).Where(x => keys.Contains(x.Key));

            foreach (var kvp in settings)
            {
                session.Delete(kvp.Value);
            }
        }
    }
}
