/*
 * Stores string key and value pairs per user. Set looks the pair up through Get, then changes the
 * row it finds or builds a new one, and saves it.
 */
using System;
using System.Threading.Tasks;
using NHibernate;

namespace ValdeRo.Model.NH
{
    public class UserProperty : IdObject
    {
        public virtual Guid UserId { get; set; }

        public virtual string Key { get; set; }

        public virtual string Value { get; set; }


        public static Task<UserProperty> Get(User user, string key, ISession session) =>
            session.QueryOver<UserProperty>()
                .Where(p => p.UserId == user.Id && p.Key == key.ToString())
                .SingleOrDefaultAsync();

        public static async Task Set(User user, string key, string value, ISession session)
        {
            // When no row exists for this user and key, a new one is created. Get throws if more
            // than one row matches.
            var userProperty = await Get(user, key, session) ?? new UserProperty { UserId = user.Id, Key = key };

            userProperty.Value = value;

            await session.SaveAsync(userProperty);
        }

        private static class PropertyKeys
        {
            public static string FrequentlyUsedEmojis = nameof(FrequentlyUsedEmojis);
        }
    }
}
