// Replacement for the directory service's client assembly (LANDETRO.Directory.*), which is not
// available here: written from its callers in this library, members they call only.
using System.ServiceModel;
using LANDETRO.Directory.WCF;

namespace LANDETRO.Directory.API
{
    /// <summary>
    /// Contract of the directory service's management endpoint: where its LDAP directory lives.
    /// </summary>
    [ServiceContract]
    public interface IManagement
    {
        [OperationContract]
        string GetLDAPUrl();

        [OperationContract]
        string GetLDAPBaseUrl();
    }

    /// <summary>
    /// Contract of the directory service's security endpoint; null means the user was not
    /// authenticated.
    /// </summary>
    [ServiceContract]
    public interface ISecurity
    {
        [OperationContract]
        GFIDSPrincipal Authenticate(string user, string password);
    }
}
