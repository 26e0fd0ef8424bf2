/*
 * One lazily created pad-share wrapper keeps a list of managed UI listeners plus native business
 * and UI pointers, both null at start. AddUI appends, GetUI returns the list itself rather than a
 * copy, and Dispose(true) or Destroy hands the native UI pointer to Module1.delete.
 */
using smart_share;
using SolleRa.event_track_wrapper;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolleRa
{
    public class PadShareWrapper : IDisposable
    {
        private static PadShareWrapper pWrapper = null;

        public static PadShareWrapper GetInstance()
        {
            if (pWrapper is null)
            {
                pWrapper = new PadShareWrapper();
            }
            return pWrapper;        
        }

        unsafe private void Destroy()
        {
            Module1.delete(pUI, 8UL);
            GC.KeepAlive(this);
        }

        unsafe public void AddUI(PadShareWrapperUI ui) 
        {
            // GC.KeepAlive keeps the wrapper reachable until the list has been updated.
            pNetUI.Add(ui);
            GC.KeepAlive(this);
        }

        unsafe public List<PadShareWrapperUI> GetUI() 
        {
            return pNetUI;
        }
        
        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if(A_0)
            {
                
                    Module1.delete(pUI, 8UL);
                    GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Calls Dispose(true) first, then SuppressFinalize, in the standard dispose order.
        /// </summary>
        unsafe public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        unsafe private IPadShareBusiness* pBusiness = null;

        unsafe private IPadShareUI* pUI = null;

        private List<PadShareWrapperUI> pNetUI;
    }
}
