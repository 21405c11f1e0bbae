namespace DorteVel
{
    /// <summary>
    /// Byte ordering used when converting bits and words to bytes.
    /// </summary>
    enum Endianness
    {
        Little,
        Big
    }
}
