/*
 * Declares a marker attribute with two public boolean flags and no logic of its own; the generated
 * Refit client class and its nested interface implementation are both tagged with it.
 */
namespace prinevex.Pos.CoreRefitInternalGenerated
{
    /// <summary>
    /// Sets all public members of the annotated type to be preserved by the linker or not.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    internal sealed class PreserveAttribute : global::System.Attribute
    {
        #pragma warning disable CS1591
        /// <summary>
        /// A public field, not a property, so it can be set as a named argument where the attribute
        /// is applied; it is false unless set.
        /// </summary>
        public bool AllMembers;
        /// <summary>
        /// Also false unless set; the generated classes apply the attribute without arguments, so
        /// both flags stay false there.
        /// </summary>
        public bool Conditional;
    }
}
