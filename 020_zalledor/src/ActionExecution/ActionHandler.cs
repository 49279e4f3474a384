/*
 * Deserializes a JSON payload into a typed data model, checks it and runs an action that returns a
 * view, content or redirect. Callers must call ParsePayload before IsValid and Execute, because
 * both read _Model.
 */
using ValdeRo.Config.Utils;
using ValdeRo.Constants;
using ValdeRo.Model.NH;
using MessagePack;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NHibernate;
using System.Threading.Tasks;
using zalledor.Authentication;
using ValdeRo.Config;
using ValdeRo.Utils;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace zalledor.ActionExecution {
    public abstract class ActionHandler<T> : IActionHandler where T : class {
        protected readonly ActionHandlerResult _ErrorResult = new() { ViewName = "ActionError" };
        protected DataModel<T> _Model;

        protected ActionHandler() {
        }

        public virtual void ParsePayload(string payload)
            => _Model = JsonConvert.DeserializeObject<DataModel<T>>(payload);

        public abstract bool IsValid();

        public abstract Task<ActionHandlerResult> Execute(bool confirmed);
    }
}
