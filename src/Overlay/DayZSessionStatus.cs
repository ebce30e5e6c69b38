namespace DayZLink.Overlay;

/// <summary>
/// One step of the session as the welcome window shows it. Rank orders the steps, and the monitor
/// never publishes a lower one; Failed and TimedOut rank above PlayerSynchronizing, so they always
/// publish. PlayerReady, Failed and TimedOut end the watch. Value equality lets the monitor drop a
/// repeat of the current status.
/// </summary>
public sealed record DayZSessionStatus(string Title, string Detail, int Rank, bool IsTerminal = false, string? Code = null)
{
    public static DayZSessionStatus GameWindowDetected { get; } =
        new("Окно DayZ найдено", "Клиент игры запускается.", 0);

    public static DayZSessionStatus ClientLoading { get; } =
        new("Загрузка клиента", "DayZ загружает данные и подключается к серверу.", 1);

    public static DayZSessionStatus MissionStarting { get; } =
        new("Подключение к серверу", "Сервер принял подключение, запускается миссия.", 2);

    public static DayZSessionStatus WorldLoading { get; } =
        new("Загрузка мира", "DayZ загружает карту сервера.", 3);

    public static DayZSessionStatus PlayerSynchronizing { get; } =
        new("Синхронизация персонажа", "Миссия запущена, сервер передаёт данные персонажа.", 4);

    public static DayZSessionStatus PlayerReady { get; } =
        new("Добро пожаловать!", "Персонаж на сервере. Приятной игры!", 5, true);

    public static DayZSessionStatus Failed(string title, string detail, string? code = null) =>
        new(title, detail, 5, true, code);

    public static DayZSessionStatus TimedOut(TimeSpan timeout) =>
        new("Нет сигнала готовности",
            $"Сервер не подтвердил готовность персонажа за {timeout.TotalSeconds:0} секунд.",
            5,
            true);
}
