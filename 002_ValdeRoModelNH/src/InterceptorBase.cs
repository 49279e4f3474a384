using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Type;
using NHibernate.Collection;

namespace ValdeRo.Model.NH
{
    public class InterceptorBase : EmptyInterceptor
    {
        public override bool OnLoad(object entity, object id, object[] state, string[] propertyNames, IType[] types)
        {
            // Runs before NHibernate copies state into the entity, so edits to state are what the
            // entity receives.
            ConvertDatabaseDateTimeToUtc(state, types);
            
            // Returning true tells NHibernate the state array was changed.
            return true;
        }

        /// <summary>
        /// this just takes values from the database and ensures that they are set to DateTimeKind.Utc,
        /// since SQL stores naive datetimes and NH is interpreting them as local time
        /// (the naive datetimes are actually Utc, the connection string that generated them specifies UTC as timezone 
        /// </summary>
        /// <param name="state">The passed-in state to look through for DateTime instances.</param>
        /// <param name="types">The type of each value contained in 'state'.</param>

        private static void ConvertDatabaseDateTimeToUtc(object[] state, IList<IType> types)
        {
            for (int i = 0; i < types.Count; i++)
            {
                // Only properties whose type returns exactly DateTime are handled; other date
                // types pass through unchanged.
                if (types[i].ReturnedClass == typeof(DateTime))
                {
                    var dT = state[i] as DateTime?;
                    if (dT != null)
                    {
                        // Values that already carry a Kind are left alone. SpecifyKind relabels
                        // the value without shifting the clock time.
                        if (dT.Value.Kind == DateTimeKind.Unspecified)
                        {
                            state[i] = DateTime.SpecifyKind(dT.Value, DateTimeKind.Utc);
                        }
                    }
                }
            }
        }
    }
}
