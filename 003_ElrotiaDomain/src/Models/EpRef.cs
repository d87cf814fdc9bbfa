namespace Elrotia.Domain.Models;

/// <summary>Ссылка на экземпляр приёмника на этаже.</summary>
public sealed class EpRef
{
    public int ReceiverId { get; set; }

    public int Instance { get; set; }
}
