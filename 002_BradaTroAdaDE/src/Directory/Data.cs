namespace LANDETRO.Directory.Data
{
    /// <summary>
    /// A user account of the directory service.
    /// </summary>
    public class User
    {
    }
}
