// Replacement for the directory service's client assembly (LANDETRO.Directory.*), which is not
// available here: written from its callers in this library, members they call only.
namespace LANDETRO.Directory.Data
{
    /// <summary>
    /// A user account of the directory service.
    /// </summary>
    public class User
    {
    }
}
