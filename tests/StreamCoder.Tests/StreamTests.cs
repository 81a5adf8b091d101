/*
 * xUnit makes a new instance for each test, so each test gets its own temporary stream path, and
 * Dispose removes that file afterwards. Write stores alternating records for variables 0 and 1,
 * with time i and value -i and a time step of 0.5.
 */
using System;
using System.IO;
using StreamCoder;
using Xunit;

public class StreamTests : IDisposable
{
    private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".scd");

    public void Dispose()
    {
        // File.Delete does not throw when the file was never created.
        File.Delete(path);
    }

    private void Write(int records)
    {
        using (var coder = new scd_interface(path, 0.5f))
        {
            Assert.Equal(0, coder.open_write());
            for (int i = 0; i < records; i++)
            {
                // i % 2 alternates the variable, so 600 records give NV 2 and ND 600.
                Assert.Equal(0, coder.add_data(i % 2, i, -i));
            }
            Assert.Equal(0, coder.close_write());
        }
    }

    [Fact]
    public void RoundTripGivesTheStreamsFigures()
    {
        Write(600);
        using (var coder = new scd_interface(path))
        {
            Assert.Equal(0, coder.open_read());
            Assert.Equal(0.5f, coder.get_DT());
            Assert.Equal(2, coder.get_NV());
            Assert.Equal(600, coder.get_ND());
            Assert.Equal(3, coder.get_NBHD());
            Assert.Equal(0, coder.close_read());
            // Disposing twice must be harmless.
            coder.Dispose(); // and again as the using block ends
        }
    }

    [Fact]
    public void MistakesAreReported()
    {
        using (var coder = new scd_interface(path))
        {
            // With no file yet, add_data before open_write and open_read both return -1.
            Assert.Equal(-1, coder.add_data(0, 1, 2));
            Assert.Equal(-1, coder.open_read());
        }
        Write(10);
        byte[] bytes = File.ReadAllBytes(path);
        // Flipping one bit near the end of a valid stream makes open_read report -2.
        bytes[bytes.Length - 5] ^= 1;
        File.WriteAllBytes(path, bytes);
        using (var coder = new scd_interface(path))
        {
            Assert.Equal(-2, coder.open_read());
        }
    }
}
