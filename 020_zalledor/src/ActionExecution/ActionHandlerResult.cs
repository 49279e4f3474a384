/*
 * Holds what a handler returns: content, a view with its model, or a redirect URL.
 */
namespace zalledor.ActionExecution {
    public class ActionHandlerResult {
        public string Content { get; set; }
        public string ViewName { get; set; }
        public object ViewModel { get; set; }
        public string RedirectUrl { get; set; }
    }
}
