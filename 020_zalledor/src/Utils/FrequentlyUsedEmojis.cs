/*
 * Keeps a user's recently used emojis as JSON in a user property. Get reads and deserializes the
 * stored list, Add moves each new emoji to the front of it, and Save writes back at most
 * MaxEntries of them.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Newtonsoft.Json;

namespace zalledor.Utils
{
    public class FrequentlyUsedEmojis
    {
        private static int MaxEntries = 20;
        private static string FrequentlyUsedEmojiProperty = "FrequentlyUsedEmojis";

        public static async Task<FrequentlyUsedEmojisJs> Get(User user, NHibernate.ISession session)
        {
            FrequentlyUsedEmojisJs output;
            var data = await UserProperty.Get(user, FrequentlyUsedEmojiProperty, session);
            if (data != null && !string.IsNullOrEmpty(data.Value))
            {
                try
                {
                    // Stored JSON that cannot be parsed resets to an empty list rather than
                    // failing.
                    output = JsonConvert.DeserializeObject<FrequentlyUsedEmojisJs>(data.Value);
                }
                catch
                {
                    output = new FrequentlyUsedEmojisJs();
                }
            }
            else
            {
                output = new FrequentlyUsedEmojisJs();
            }
            return output;
        }

        public static async Task Save(User user, FrequentlyUsedEmojisJs data, NHibernate.ISession session)
        {
            if (data == null)
            {
                return;
            }
            // Only the first 20 entries, which are the most recent, are stored, so older ones drop
            // off.
            FrequentlyUsedEmojisJs storeData = new()
            {
                LastUsed = [.. data.LastUsed.Take(MaxEntries)]
            };
            string serialized = JsonConvert.SerializeObject(storeData);
            await UserProperty.Set(user, FrequentlyUsedEmojiProperty, serialized, session);
        }

        public static async Task Add(User user, FrequentlyUsedEmojisJs data, NHibernate.ISession session)
        {
            // Null or empty input returns without reading or writing storage.
            if (data.LastUsed == null || !data.LastUsed.Any())
            {
                return;
            }
            FrequentlyUsedEmojisJs frequentlyUsedEmojis = await Get(user, session);
            // Each emoji is removed and then inserted at index 0, so later inputs end up first:
            // stored [a,b,c] plus input [x,b] gives [b,x,a,c].
            foreach (string emoji in data.LastUsed)
            {
                frequentlyUsedEmojis.LastUsed.Remove(emoji);
                frequentlyUsedEmojis.LastUsed.Insert(0, emoji);
            }
            await Save(user, frequentlyUsedEmojis, session);
        }
    }
}
