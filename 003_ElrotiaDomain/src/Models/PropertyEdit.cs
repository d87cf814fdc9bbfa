namespace Elrotia.Domain.Models;

/// <summary>
/// Bir xüsusiyyət dəyərinin dəyişikliyi: hədəf, obyektin id-si, sahə, köhnə və yeni dəyər.
/// </summary>
public sealed record PropertyEdit(string Target, int Id, string Field, string Was, string Now);
