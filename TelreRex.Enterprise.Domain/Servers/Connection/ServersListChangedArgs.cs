using System;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

/// <summary>
/// Аргументы события изменения списка серверов
/// </summary>
/// <param name="Action">Действие в списке</param>
/// <param name="Server">Элемент списка, связанный с действием</param>
public record class ServersListChangedArgs<T>(
    ServersListChangedAction Action, 
    T Server
    );
