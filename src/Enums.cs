/*
 * Options handed to a sensor connection; Program parses the edtZone, eMem and both display enums
 * from command-line words by member name, so renaming a member changes the accepted words.
 */
namespace Cairsoft
{
    public enum eAfficheParam1 : byte
    {
        Heure
    }

    public enum eAfficheParam2 : byte
    {
        ppb
    }

    public enum edtZone
    {
        US,
        Europe
    }

    public enum edtDrapeau
    {
        AM,
        PM
    }

    public enum edtFlag2412
    {
        Aff12,
        Aff24
    }

    public enum eMem
    {
        Mem1Minute,
        Mem15Minutes,
        Mem60Minutes
    }

    public enum eProtocol
    {
        GarteNex
    }
}
