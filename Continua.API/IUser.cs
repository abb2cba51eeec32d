namespace Continua.API
{
    /// <summary>
    /// A user of the program, as the plug-ins see it.
    /// </summary>
    public interface IUser
    {
        string UserName { get; }

        string FullName { get; }

        string Email { get; }
    }
}
