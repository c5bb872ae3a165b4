/*
 * Holds six device protocol identifiers as static read-only strings; as readonly fields rather
 * than constants, they cannot appear as switch case labels.
 */
namespace QuariVan;

public static class DeviceProtocol
{
    public static readonly string PelvotraLegacy = "tmglegacy";
    public static readonly string PelvotraM2Mv1 = "tmgm2mv1";
    public static readonly string PelvotraM2Mv2 = "tmgm2mv2";
    public static readonly string FCTv1 = "fctv1";
    public static readonly string TramigoFCTv1 = "tmgfctv1";
    public static readonly string BlackRockIot = "blkrck";
}
