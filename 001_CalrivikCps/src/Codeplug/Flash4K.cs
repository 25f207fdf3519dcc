namespace Calrivik.Cps.Codeplug;

/// <summary>Флешка рации стирается и пишется секторами по 4 КиБ.</summary>
public static class Flash4K
{
    public const int SectorSize = 4096;
}
