using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using SqlServerHelpers;
using Xunit;

namespace ThinkHighlight.Tests
{
    /// <summary>
    /// The IStream wrappers that filters read documents through, called as a native caller does.
    /// </summary>
    public class StreamTests
    {
        [Fact]
        public void CopyToCopiesNoMoreThanTheCountAsked()
        {
            var source = new MemoryStream(Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            var target = new MemoryStream();

            new CIStream(source).CopyTo(new CIStream(target), 10, IntPtr.Zero, IntPtr.Zero);

            Assert.Equal(Enumerable.Range(0, 10).Select(i => (byte)i), target.ToArray());
            Assert.Equal(10, source.Position);
        }

        [Fact]
        public void LargeObjectSeekFromTheEndMovesBeforeTheEnd()
        {
            // The constructor opens the context connection, which needs SQL Server; a seek runs no
            // query, so only the length is set.
            var stream = (CILOBStream)FormatterServices.GetUninitializedObject(typeof(CILOBStream));
            typeof(CILOBStream).GetField("_dataLength", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(stream, 100L);
            var position = Marshal.AllocHGlobal(8);
            try
            {
                stream.Seek(-10, (int)SeekOrigin.End, position);
                Assert.Equal(90, Marshal.ReadInt64(position));
            }
            finally
            {
                Marshal.FreeHGlobal(position);
            }
        }
    }
}
