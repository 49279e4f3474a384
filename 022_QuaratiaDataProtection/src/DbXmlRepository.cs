/*
 * Keeps the data protection key ring as XML text in database rows, using one DbDapperBase that
 * every instance shares.
 */
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.DataProtection.Repositories;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Quaratia.DataProtection
{
    public class DbXmlRepository : IXmlRepository
    {
        private static readonly DbDapperBase _DapperDb = new DbDapperBase();

        public IReadOnlyCollection<XElement> GetAllElements()
        {
            // Rows with empty Xml are skipped, and malformed XML makes XElement.Parse throw, which
            // fails the whole load.
            var keys = DataProtectionKey.GetAllItems(_DapperDb)
                  .Where(x => !string.IsNullOrEmpty(x.Xml))
                  .Select(k => XElement.Parse(k.Xml))
                  .ToList();

            return keys.AsReadOnly();
        }

        public void StoreElement(XElement element, string friendlyName)
        {
            var item = new DataProtectionKey
            {
                FriendlyName = friendlyName,
                Xml = element.ToString(SaveOptions.DisableFormatting),
            };
            // Each call inserts a new row, with no check for an existing key.
            item.Insert(_DapperDb);
        }
    }


}
