namespace SqlServerHelpers
{
    /// <summary>
    /// Marks a class as a source of COM storage streams.
    /// </summary>
    internal interface IStreamSource
    {
    }

    /// <summary>
    /// The STGM access modes that CIStream.Stat reports.
    /// </summary>
    internal enum STGM
    {
        DIRECT = 0x00000000,
        WRITE = 0x00000001,
        READWRITE = 0x00000002
    }
}
