using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.ApplicationModel.Resources;
using CaptainsDeck.Plugins;

namespace CaptainsDeck.App.Controls
{
    /// <summary>How a connect form field is drawn and read.</summary>
    public enum ConnectFieldType { Text, Password, Check, Choice, Section }

    /// <summary>The tone of the status line under a connect form.</summary>
    public enum ConnectStatus { Info, Ok, Error }

    /// <summary>
    /// One field in a connect form.
    /// </summary>
    public sealed record ConnectFieldDef(string Key, string Label)
    {
        /// <summary>
        /// Fields that set no type default to plain text, so only other types need naming.
        /// </summary>
        public ConnectFieldType Type { get; init; } = ConnectFieldType.Text;

        /// <summary>
        /// Placeholder, Note and Tooltip have no default and stay null when a field leaves them
        /// out.
        /// </summary>
        public string Placeholder { get; init; }

        public string Note { get; init; }

        public string Tooltip { get; init; }

        /// <summary>Values for a <see cref="ConnectFieldType.Choice"/> field.</summary>
        public IReadOnlyList<string> Options { get; init; }

        /// <summary>
        ///     Opens a file picker and returns the chosen path (null to cancel).
        /// </summary>
        public Func<Task<string>> Browse { get; init; }

        /// <summary>
        ///     Kind tokens this field applies to.
        /// </summary>
        public IReadOnlyCollection<string> Kinds { get; init; }

        /// <summary>
        ///     Titled section this field belongs to.
        /// </summary>
        public string Section { get; init; }

        /// <summary>
        ///     Decides from the current field values whether this field is shown.
        /// </summary>
        public Func<IReadOnlyDictionary<string, string>, bool> VisibleWhen { get; init; }
    }

    /// <summary>
    /// Declarative form for one connection category.
    /// </summary>
    public sealed class ConnectFormSpec
    {
        /// <summary>
        /// The compiler rejects any initializer that leaves a required member unset.
        /// </summary>
        public required string Title { get; init; }

        public required IReadOnlyList<ConnectFieldDef> Fields { get; init; }

        /// <summary>The saved connections offered by the form.</summary>
        public required Func<IReadOnlyList<(string Name, object Detail)>> Saved { get; init; }

        /// <summary>Field values for a saved connection's detail object.</summary>
        public required Func<object, Dictionary<string, string>> Load { get; init; }

        /// <summary>
        /// Optional, unlike Title, Fields, Saved, Load and Run, so it stays null unless the
        /// initializer sets it. It takes a string and a read-only map of values and returns a new
        /// mutable map.
        /// </summary>
        public Func<string, IReadOnlyDictionary<string, string>, Dictionary<string, string>> Changed { get; init; }

        /// <summary>
        ///     Removes a saved connection, true when anything was removed.
        ///     The detail object is what <see cref="Saved"/> enumerated.
        /// </summary>
        public Func<object, Task<bool>> Delete { get; init; }

        /// <summary>
        ///     Whether a saved connection may be deleted.
        /// </summary>
        public Func<object, bool> CanDelete { get; init; }

        /// <summary>
        ///     Opens the connection built from the form's values.
        /// </summary>
        public required Func<IReadOnlyDictionary<string, string>, bool, Action<string, ConnectStatus>,
                CancellationToken, Task<bool>> Run
        {
            // Required with an init accessor: every spec must supply Run in its object
            // initializer, and it cannot be swapped after construction.
            get;
            init;
        }

        /// <summary>
        ///     The detail of the connection the form starts with, mapped through
        ///     <see cref="Load"/>; null starts the form blank.
        /// </summary>
        public object Initial { get; init; }
    }
}
