/*
 * Declares one asynchronous lookup that returns the list of project pages for a shortcut key.
 */
using ValdeRo.Shared.Models;
using ValdeRo.Model.NH;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace zalledor.Services
{
    public interface IPagesProvider
    {
        Task<List<ProjectPage>> GetPagesAsync(ShortcutKey shortcut);
    }
}
