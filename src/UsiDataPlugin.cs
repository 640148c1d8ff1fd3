using System.Collections.Generic;
using NI.USI;

namespace NationalInstruments.VeriStand.UsiApi
{
    /// <summary>
    /// This class contains the specialized properties of an <see cref="NI.USI.DataPlugin"/> for NI VeriStand
    /// </summary>
    /// <remarks>USI only stores Data Plugin metadata with the .usi file.  As of USI v3.0.2 The user must
    /// determine how to map the extensions to a plugin on import.  In NI VeriStand this will likely accomplished
    /// by looking up the the plugin by name rather than extension.  This class will be used bu the NI VeriStand,
    /// MEF extension import utility</remarks>.
    internal class UsiDataPlugin
    {
        /// <summary>
        /// Constructor to wrap a <see cref="NI.USI.DataPlugin"/> object
        /// </summary>
        /// <param name="dataPlugin">a <see cref="NI.USI.DataPlugin"/> object</param>
        internal UsiDataPlugin(DataPlugin dataPlugin)
        {
            // Copies name, description and extensions out of the native plugin, so this object
            // stays usable after the Tdm instance that produced it is disposed.
            name = dataPlugin.name;
            description = dataPlugin.description;
            extensions = new List<string>();
            // Each extension is copied into a new list, so later changes to the native array do
            // not show up in Extensions.
            foreach (string extension in dataPlugin.extensions)
            {
                extensions.Add(extension);
            }
        }

        #region internal operators

        /// <summary>
        /// Property: Wrapped properties extensions
        /// </summary>
        public List<string> Extensions
        {
            // Returns the live list, so callers that add or remove entries change what this object
            // reports.
            get { return extensions; }
        }

        /// <summary>
        /// Property: Wrapped properties description
        /// </summary>
        public string Description
        {
            get { return description; }
        }

        /// <summary>
        /// Property: Wrapped properties name
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        #endregion internal operators

        #region members

        /// <summary>
        /// Hold the name of the <see cref="DataPlugin"/>
        /// </summary>
        private string name;

        /// <summary>
        /// Holds the description of the <see cref="DataPlugin"/>
        /// </summary>
        private string description;

        /// <summary>
        /// Holds the file extensions the <see cref="DataPlugin"/> is required to support
        /// </summary>
        private List<string> extensions;

        #endregion members
    }
}
