/*
 * Turns the decoded header dictionary into a name lookup that MultiStore.GetPart uses to find a
 * part's id and first page.
 */
using System.Collections.Generic;

namespace zalledor.Utils
{
    public class MultiStoreHeader
    {
        private readonly Dictionary<string, MultiStoreItemInfo> _NameToItemInfo = new Dictionary<string, MultiStoreItemInfo>();

        public MultiStoreItemInfo GetItem(string itemName)
        {
            return _NameToItemInfo.GetValueOrDefault(itemName);
        }

        public void LoadObjectFromDictionary(Dictionary<object, object> dict)
        {
            var infos = (List<object>)dict["item-infos"];

            foreach (Dictionary<object, object> infoDict in infos)
            {
                MultiStoreItemInfo info = new MultiStoreItemInfo();
                info.LoadObjectFromDictionary(infoDict);
                // An entry whose name repeats overwrites the earlier one.
                _NameToItemInfo[info.Name] = info;
            }
        }
    }
}
