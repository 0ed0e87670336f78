namespace LanlaTo
{
    /// <summary>
    /// Legacy API for retrieving resource IDs.
    /// </summary>
    /// <remarks>
    /// This legacy API exists for compatibility purposes. If possible, avoid
    /// using it and instead consider migrating your application to use the
    /// <c>Microsoft.Maui.Resources.*</c> APIs, as these provide better
    /// compile-time safety in managed code.
    /// </remarks>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Android.Resource.Designer", "8.0.8.20")]
    public partial class Resource : global::_Microsoft.Android.Resource.Designer.Resource
    {
    }
}
