/*
 * Read-only string settings looked up by key, with their key names enumerable.
 */
namespace ValdeRo.Config;

public interface ISettingDictionary {
    string this[string key] { get; }
    IEnumerable<string> AllKeys { get; }
}
