using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    /// <summary>
    /// Sends a compact archive: the index built from the items, then the data block held in the
    /// temporary file (each item already framed by CompactArchiveWriter.WriteUInt). The file is
    /// deleted once sent.
    /// </summary>
    public class CompactArchiveResult : ActionResult
    {
        private readonly List<(string key, long offset, long length)> _Items;
        private readonly FileStream _DataBlock;

        public CompactArchiveResult(List<(string key, long offset, long length)> items, FileStream dataBlock)
        {
            _Items = items;
            _DataBlock = dataBlock;
        }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            var path = _DataBlock.Name;
            try
            {
                var response = context.HttpContext.Response;
                response.ContentType = "application/octet-stream";
                var header = CompactArchiveWriter.GetHeader(_Items.Select(i => (i.key, i.offset)));
                await CompactArchiveWriter.SaveHeaderToStream(response.Body, header);
                await _DataBlock.FlushAsync();
                _DataBlock.Seek(0, SeekOrigin.Begin);
                await _DataBlock.CopyToAsync(response.Body);
            }
            finally
            {
                await _DataBlock.DisposeAsync();
                File.Delete(path);
            }
        }
    }
}
