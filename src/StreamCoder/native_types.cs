using System.Runtime.InteropServices;

namespace StreamCoder
{
    // The native blocks are reached only through byte offsets (see Module1.cs), so each type holds
    // just its size: the highest offset used plus 4.

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct r_block
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 36)]
    internal struct b_block
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 44)]
    internal struct wh_knoten
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 96)]
    internal struct wh_2D_coder
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct wh_blockhandler
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 1608)]
    internal struct wh_ctrl
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 44)]
    internal struct wh_streamcoder
    {
    }
}
