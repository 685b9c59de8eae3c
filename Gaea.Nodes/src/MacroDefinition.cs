/*
 * Holds the metadata that identifies a shareable macro: a title, an author and a description
 * edited as text parameters, plus an action-button flag kept out of JSON. The constructor seeds
 * the title from the node's current Name before renaming the node to "Macro", and seeds the author
 * from Profile.Name. The macro identifier is not stored but rebuilt from Author and FriendlyName
 * on every read.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Io;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Macro")]
    [Family("Routing")]
    [Toolbox(NodeCategory.Routing)]
    [Classification(Classification.Library)]
    public class MacroDefinition : Node
    {
        #region Variables

        private string title;
        private string author;
        private string info;
        private bool export;

        #endregion

        /// <summary>
        ///   Initializes a new instance of the <see cref = "MacroDefinition" /> class.
        /// </summary>
        public MacroDefinition()
        {
            // This runs before Name is set to "Macro" below, so the title takes whatever Name held
            // at this point.
            title = Name;
            author = Profile.Name;
            info = "A release node to share and play with.";
            Name = "Macro";

            // The node takes a map on its input but declares a Macro-typed output.
            In.Type = PortType.Map;
            Out.Type = PortType.Macro;
        }

        #region Parameters

        /// <summary>
        ///   Gets the macro Id of the node.
        /// </summary>
        [Parameter(Parameters.ID)]
        public string MacroId
        {
            // For example, Author "me" and FriendlyName "Ridge" give "me:Ridge". A null part
            // concatenates as empty, so a null author gives ":Ridge".
            get { return Author + ":" + FriendlyName; }
        }

        /// <summary>
        ///   Gets or sets the friendly name of the node.
        /// </summary>
        [Parameter(Parameters.Text)]
        public string FriendlyName
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        ///   Gets or sets the author of the node.
        /// </summary>
        [Parameter(Parameters.Text)]
        public string Author
        {
            get { return author; }
            set { author = value; }
        }

        /// <summary>
        ///   Gets or sets the description of the node.
        /// </summary>
        [Parameter(Parameters.Text)]
        public string Description
        {
            get { return info; }
            set { info = value; }
        }

        /// <summary>
        /// JsonIgnore keeps this button state out of the serialized node, so only the text
        /// parameters persist.
        /// </summary>
        [Parameter(Parameters.ActionButton, "terminal-2")]
        [Name("Export Macro")]
        [JsonIgnore]
        public bool ExportMacro
        {
            get { return export; }
            set { export = value; }
        }

        #endregion
    }
}
