/*
 * Writes the file through one coder, which is disposed before a second coder, built from the path
 * alone, reopens it and prints the figures read back. Each call returns 0 on success, so any other
 * value stops the program with a message.
 */
using System;
using StreamCoder;

// Writes a stream of two variables to the file named on the command line, reads it back and
// prints its figures.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono Example.exe STREAM_FILE");
            // Exit code 2 marks a wrong argument count, while 1 marks a failed open.
            return 2;
        }
        // The float passed here is what get_DT reports after reading, as the tests check.
        using (var coder = new scd_interface(args[0], 0.01f))
        {
            if (coder.open_write() != 0)
            {
                Console.Error.WriteLine("can't write " + args[0]);
                return 1;
            }
            for (int step = 0; step < 300; step++)
            {
                // Two add_data calls per step give 300 × 2 = 600 records, which is what ND
                // reports.
                coder.add_data(0, step * 0.01f, (float)Math.Sin(step * 0.01));
                coder.add_data(1, step * 0.01f, (float)Math.Cos(step * 0.01));
            }
            coder.close_write();
        }
        using (var coder = new scd_interface(args[0]))
        {
            int result = coder.open_read();
            if (result != 0)
            {
                Console.Error.WriteLine("can't read " + args[0] + ": " + result);
                return 1;
            }
            Console.WriteLine("DT {0} NV {1} ND {2} NBHD {3}", coder.get_DT(), coder.get_NV(), coder.get_ND(), coder.get_NBHD());
            coder.close_read();
        }
        return 0;
    }
}
