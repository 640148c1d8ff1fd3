// Stand-in for the NI.USI library, which no package registry serves: see README.md.
namespace NI.USI
{
    /// <summary>
    /// The ways a store can be opened.
    /// </summary>
    public enum tUsiOpenMode
    {
        eUSI_OPENMODE_READ,
        eUSI_OPENMODE_CREATE_OR_REPLACE
    };

    /// <summary>
    /// The types of values a channel holds.
    /// </summary>
    public enum tUsiType
    {
        eUSI_DOUBLE,
        eUSI_INT32,
        eUSI_INT64,
        eUSI_STRING
    };

    /// <summary>
    /// Describes a store type that <see cref="Tdm"/> reads and writes.
    /// </summary>
    public class DataPlugin
    {
        public string name;
        public string description;
        public string[] extensions;
    }
}
