/*
 * Process-wide mutable slot for one exception, null until something assigns it.
 */
namespace ValdeRo.Config.Utils;

public static class JsonLoadExceptionHolder {
    public static Exception JsonLoadException = null;
}
