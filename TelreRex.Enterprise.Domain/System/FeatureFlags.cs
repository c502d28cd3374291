namespace TelreRex.Enterprise.Domain.System;

/// <summary>
/// Список функционала, который может быть выключен (либо ещё не готов) 
/// </summary>
public static class FeatureFlags
{
    /// <summary>
    /// Names come from nameof, so a rename changes the string seen in configuration.
    /// </summary>
    public const string ChannelsReserving = nameof(ChannelsReserving);

    public const string ShowServersLocalUsers = nameof(ShowServersLocalUsers);

    public const string EventsHandling = nameof(EventsHandling);

    /// <summary>
    /// Gates recorder server support.
    /// </summary>
    public const string Nvr = nameof(Nvr);
}
