// Stand-in for the Windows Runtime's Windows.Devices.Enumeration namespace: Norvomex imports it
// and uses nothing from it. A namespace only exists in an assembly through a type, hence this one.
namespace Windows.Devices.Enumeration
{
    internal static class NamespaceHolder
    {
    }
}
