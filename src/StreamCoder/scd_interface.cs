/*
 * Wraps a native stream coder. The constructor allocates a control block, copies the file name
 * into its first bytes, builds a block handler bound to that block, and stores the handler inside
 * a new stream coder. The public methods pass through to the coder's open, add and close calls,
 * and the getters read fields at fixed offsets in the control block. Dispose frees the control
 * block and the coder.
 */
using System;




namespace StreamCoder
{
    public class scd_interface : IDisposable
    {

        /// <summary>
        /// Shared by the block handler and read directly by the getters; it is null after disposal.
        /// </summary>
        unsafe private wh_ctrl* ctrl;
        unsafe private wh_streamcoder* scd;

        unsafe public scd_interface(string file_name)
        {
            // wcstombs writes into the start of this block, so it must follow CtrlInit.
            ctrl = Module1.CtrlInit((wh_ctrl*)Module1.@new((uint)sizeof(wh_ctrl)));
            fixed (char* name = file_name)
            {
                // At most 254 bytes, so that the row keeps a zero byte that CtrlInit cleared.
                Module1.wcstombs((sbyte*)ctrl, name, 254u);
            }
            // The handler receives ctrl before it is stored in the coder at byte offset 8 below.
            wh_blockhandler* handler = Module1.BlockHandlerInit((wh_blockhandler*)Module1.@new((uint)sizeof(wh_blockhandler)));
            Module1.BlockHandlerSetCtrl(handler, ctrl);
            scd = Module1.StreamCoderInit((wh_streamcoder*)Module1.@new((uint)sizeof(wh_streamcoder)));
            *(int*)((nint)scd + 8) = (int)handler;
        }

        /// <summary>
        /// The one-argument constructor runs first, then dt goes into the field that get_DT reads.
        /// </summary>
        unsafe public scd_interface(string file_name, float dt) : this(file_name)
        {
            *(float*)((byte*)ctrl + 1584) = dt;
        }

        unsafe private void free_native()
        {
            // Each pointer is nulled after deletion, so a second call skips both blocks.
            if (ctrl != null)
            {
                Module1.CtrlRelease(ctrl);
                Module1.delete(ctrl);
                ctrl = null;
            }

            if (scd != null)
            {
                Module1.StreamCoderDestroy(scd);
                Module1.delete(scd);
                scd = null;
            }

        }


        /// <summary>
        /// Returns the native status code unchanged.
        /// </summary>
        unsafe public int add_data(int index, float data1, float data2)
        {
            return Module1.StreamCoderAddData(scd, index, data1, data2);
        }

        unsafe public int open_write()
        {
            return Module1.StreamCoderOpenWrite(scd);
        }
        unsafe public int open_read()
        {
            return Module1.StreamCoderOpenRead(scd);
        }

        unsafe public int close_write()
        {
            return Module1.StreamCoderCloseWrite(scd);
        }

        unsafe public int close_read()
        {
            return Module1.StreamCoderCloseRead(scd);
        }

        unsafe public float get_DT()
        {
            return *(float*)((byte*)ctrl + 1584);
        }

        unsafe public int get_NV()
        {
            return *(int*)((byte*)ctrl + 1564);
        }

        unsafe public int get_ND()
        {
            return *(int*)((byte*)ctrl + 1560);
        }

        unsafe public int get_NBHD()
        {
            return *(int*)((byte*)ctrl + 1544);
        }





        /// <summary>
        /// Native memory is freed only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.free_native();
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
