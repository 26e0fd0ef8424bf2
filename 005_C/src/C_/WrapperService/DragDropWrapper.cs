/*
 * Holds one lazily created drag-and-drop wrapper, the managed UI object that SetUI stores and
 * GetUI returns, and native interface pointers. Disposing with true passes the native UI pointer
 * to Module1.delete, the same step Destroy performs.
 */
using smart_share;
using SolleRa.event_track_wrapper;
using System;
using System.Runtime.InteropServices;

namespace SolleRa
{
    public class DragDropWrapper : IDisposable
    {
        private static DragDropWrapper pWrapper = null;

        public static DragDropWrapper GetInstance()
        {
            if (pWrapper is null)
            {
                pWrapper = new DragDropWrapper();
            }
            return pWrapper;        
        }

        unsafe private void Destroy()
        {
            Module1.delete(pUI, 8UL);
            GC.KeepAlive(this);
        }

        unsafe public void SetUI(DragDropWrapperUI ui) 
        {
            pNetUI = ui;
        }

        unsafe public DragDropWrapperUI GetUI() 
        {
            return pNetUI;
        }
        
        /// <summary>
        /// Only the explicit path (true) frees native state; false does nothing.
        /// </summary>
        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if(A_0)
            {
                
                    // GC.KeepAlive after the native call keeps this wrapper reachable until the
                    // delete has returned, so the collector can't reclaim it mid-call.
                    Module1.delete(pUI, 8UL);
                    GC.KeepAlive(this);
            }
        }

        unsafe public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        unsafe private IDragDropBusiness* pDragdropV10 = null;

        unsafe private IDragDropBusiness* pDragdropV20 = null;

        unsafe private IDragDropUI* pUI = null;

        private DragDropWrapperUI pNetUI;
    }
}
