using NodaTime;

namespace TelreRex.Enterprise.Storage.Entities.UserActions;

/// <summary>
/// One journal entry of a user's action on a video server. Each action kind is its own subtype in
/// one table; kinds with details keep them in the shared jsonb "Details" column.
/// </summary>
public abstract class UserActionDTO
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;

    public Guid? UserId { get; set; }

    public string UserAddress { get; set; } = string.Empty;

    public LocalDateTime ServerTime { get; set; }

    public LocalDateTime EnterpriseTime { get; set; }
}

public class FailedToLogin : UserActionDTO;

public class LoggedIn : UserActionDTO;

public class LoggedOut : UserActionDTO;

public class WatchedChannelsInRealtime : UserActionDTO
{
    public ChannelsDetails Details { get; set; } = new();
}

public class WatchedChannelsInArchive : UserActionDTO
{
    public ChannelsAndRangeDetails Details { get; set; } = new();
}

public class ExportedChannels : UserActionDTO
{
    public ChannelsAndRangeDetails Details { get; set; } = new();
}

public class RotatedCamera : UserActionDTO
{
    public ChannelDetails Details { get; set; } = new();
}

public class SwitchedOutPin : UserActionDTO
{
    public SwitchedOutPinDetails Details { get; set; } = new();
}

public class RanEvent : UserActionDTO
{
    public RanEventDetails Details { get; set; } = new();
}

public class GotServersLog : UserActionDTO
{
    public RangeDetails Details { get; set; } = new();
}

public class TookSnapshoot : UserActionDTO
{
    public SnapshootDetails Details { get; set; } = new();
}

/// <summary>
/// Channel indexes as text; Audio lists those of Video that were heard too.
/// </summary>
public class ChannelsDetails
{
    public string[] Video { get; set; } = [];

    public string[] Audio { get; set; } = [];
}

public class ChannelsAndRangeDetails : ChannelsDetails
{
    public DateTime Start { get; set; }

    public DateTime End { get; set; }
}

public class ChannelDetails
{
    public string ChannelId { get; set; } = string.Empty;
}

public class SwitchedOutPinDetails
{
    public int ChannelId { get; set; }

    public int PinId { get; set; }

    public bool State { get; set; }
}

public class RanEventDetails
{
    public int EventId { get; set; }
}

public class RangeDetails
{
    public DateTime Start { get; set; }

    public DateTime End { get; set; }
}

public class SnapshootDetails
{
    public string ChannelId { get; set; } = string.Empty;

    public DateTime SnapshootTime { get; set; }

    public string? Description { get; set; }
}
