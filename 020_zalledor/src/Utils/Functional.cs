/*
 * Wraps a value in a parameterless function that returns the captured value.
 */
namespace zalledor.Utils
{
    public static class Functional
    {
        public static Func<T> Delay<T>(this T obj) => () => obj;
    }
}
