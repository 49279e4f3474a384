/*
 * Holds one header entry, filled from a decoded dictionary; the constructor defaults Id and Length
 * to -1.
 */
using System.Collections.Generic;

namespace zalledor.Utils
{


    public class MultiStoreItemInfo
    {

        public MultiStoreItemInfo()
        {
            Id = -1;
            Name = "";
            Length = -1;
        }

        public string Name { get; set; }
        public int Id { get; set; }
        public int FirstPage { get; set; }
        public int Length { get; set; }

        public void LoadObjectFromDictionary(Dictionary<object, object> dict)
        {
            string nm = (string)dict["name"];
            Name = nm;
            var id = (int)dict["id"];
            Id = id;
            var fp = (int)dict["first-page"];
            FirstPage = fp;
            // The Length key must exist or the indexer throws; a null value gives 0, and a non-int
            // value fails the cast.
            int len = (int?)dict["Length"] ?? 0;
            Length = len;
        }
    }
}
