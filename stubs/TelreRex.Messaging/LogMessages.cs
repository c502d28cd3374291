// Stand-in for the TelreRex.Messaging library (the video servers' protocol, not served on NuGet):
// journal messages a video server sends about its users.
namespace TelreRex.Messaging;

public class LogMessage(DateTime time, string text)
{
    public DateTime Time { get; } = time;

    public string Text { get; } = text;
}

public class UserLoginLogMessage(DateTime time, int userId, string login)
    : LogMessage(time, $"User {login} logged in")
{
    public int UserId { get; } = userId;

    public string Login { get; } = login;
}

public class UserLogoutLogMessage(DateTime time, int userId, string login)
    : LogMessage(time, $"User {login} logged out")
{
    public int UserId { get; } = userId;

    public string Login { get; } = login;
}
