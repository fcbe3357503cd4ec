/*
 * Scanned pages, plus an id and a UTC creation time set at construction.
 */
namespace LanmeMex.Domain.Models;

public sealed class ScanDocument
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public List<ScanPage> Pages { get; } = new();
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}
