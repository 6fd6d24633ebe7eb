namespace Syromex.iTunes
{
    /// <summary>
    /// Byte order of a library file's numbers and signatures.
    /// </summary>
    public enum Endian
    {
        Little,
        Big
    }
}
