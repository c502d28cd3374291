using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Интерфейс определяет методы обработки ошибок выполнения файловых операций.
/// </summary>
public interface IFileOperationReporter : ICommonReporter
{
    /// <summary>
    /// Регистрирует проблему отсутствия файла.
    /// </summary>
    /// <param name="fileName">Имя файла.</param>
    void FileNotFound(string fileName);

    /// <summary>
    /// Регистрирует неизвестную ошибку ввода/вывода.
    /// </summary>
    /// <param name="exception">Возникшее исключение.</param>
    void UnknownIOError(IOException exception);
}
