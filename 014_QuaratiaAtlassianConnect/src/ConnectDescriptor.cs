/*
 * Serializes the whole descriptor with default Newtonsoft settings; the middleware writes this
 * text as the descriptor response.
 */
using Quaratia.Atlassian.Connect.Models;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace Quaratia.Atlassian.Connect
{
    public class ConnectDescriptor : ConnectDescriptorBase
    {
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

}
