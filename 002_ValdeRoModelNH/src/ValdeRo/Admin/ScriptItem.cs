/*
 * Pairs a script version with the name of its resource.
 */
namespace ValdeRo.Admin
{
    public class ScriptItem
    {
        public System.Version Version { get; set; }
        public string ResourceName { get; set; }
    }
}
