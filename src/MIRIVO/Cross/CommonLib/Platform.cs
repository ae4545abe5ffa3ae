/*
 * Platforms the program tells apart; Unknown, being zero, is the default value.
 */
namespace MIRIVO.Cross.CommonLib
{
    public enum Platform
    {
        Unknown,
        Frozone,
        Houston,
        Mordor,
        TigerLake
    }
}
