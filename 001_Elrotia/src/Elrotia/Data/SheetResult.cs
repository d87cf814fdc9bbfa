namespace Elrotia.Data;

/// <summary>
/// Результат подготовки спецификации (без WPF). Path —
/// найденный файл; Message — сообщение пользователю.
/// </summary>
public sealed class SheetResult {
    public string? Path { get; init; }
    public string Message { get; init; } = "";
}
