/*
 * Type name display options; FullyQualifiedNames is 3, so it includes IncludeNamespace.
 */
namespace NormeTix.Support
{
    public enum TypeDisplayNameFlags
    {
        NameOnly = 0x00000000,
        IncludeNamespace = 0x00000001,
        FullyQualifiedNames = 0x00000002 | IncludeNamespace
    }
}
