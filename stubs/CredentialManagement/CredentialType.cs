// Stands in for CredentialManagement's CredentialType and PersistanceType (the Windows CRED_TYPE_*
// and CRED_PERSIST_* values); the stand-in keeps every credential the same way.
namespace CredentialManagement
{
    public enum CredentialType
    {
        Generic = 1
    }

    public enum PersistanceType
    {
        LocalComputer = 2
    }
}
