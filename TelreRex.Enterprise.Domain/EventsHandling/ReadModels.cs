using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Запрос обновления триггера из расширений событий аналитики оборудования 
/// </summary>
/// <param name="Name">Имя триггера</param>
/// <param name="Channels">Каналы, к которым привязан триггер</param>
/// <param name="EventKind">Класс события аналитики</param>
/// <param name="Expression">
/// Выражение фильтра события, не задано - не менять 
/// </param>
/// <param name="Severity">Важность события. null - не менять </param>
/// <param name="SilenceTime">Время молчания.
/// null if not changed
/// Example: T00:10:00 or T00:00:10 </param>
/// <param name="ToDoListId">Идентификатор списка дел. Не задан - не менять </param>
public record UpdateAnalyticsEventTriggerRequest(string                                              Name,
                                                 IReadOnlyList<IChannelId>                           Channels,
                                                 AnalyticsEventKind                                  EventKind,
                                                 Optional<global::System.Linq.Expressions.Expression>        Expression,
                                                 HandlingEventSeverity?                              Severity,
                                                 TimeSpan?                                           SilenceTime,
                                                 Optional<ToDoListId>                                ToDoListId);

/// <summary>
/// Запрос создания группы
/// </summary>
/// <param name="Name">Имя группы</param>
/// <param name="Roles">Роли</param>
/// <param name="Triggers">Триггеры</param>
public record AddGroupRequest(string Name, IReadOnlyList<RoleEntry> Roles, IReadOnlyList<TriggerId> Triggers);

/// <summary>
/// Запрос обновления времен эскалации
/// </summary>
/// <param name="Low">null if not changed</param>
/// <param name="Medium">null if not changed</param>
/// <param name="High">null if not changed</param>
/// <param name="Critical">null if not changed</param>
public record UpdateEscalateTimesRequest(TimeSpan? Low, TimeSpan? Medium, TimeSpan? High, TimeSpan? Critical);
