/*
 * Returns an empty page list for every shortcut and reads no storage.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace zalledor.Services
{
    public class PagesDiskoProvider : IPagesProvider
    {
        public Task<List<ProjectPage>> GetPagesAsync(ShortcutKey shortcut)
        {
            return Task.FromResult(new List<ProjectPage>());
        }
    }
}
