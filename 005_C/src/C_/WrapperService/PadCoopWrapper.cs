/*
 * Keeps one lazily created pad-cooperation wrapper, a list of managed UI objects, and native
 * business and UI pointers. AddUI appends to the list and GetUI returns that same list object, so
 * the wrapper sees any change a caller makes to it. Disposing with true passes the native UI
 * pointer to Module1.delete.
 */
using smart_share;
using SolleRa.event_track_wrapper;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolleRa
{
    public class PadCoopWrapper : IDisposable
    {
        private static PadCoopWrapper pWrapper = null;

        public static PadCoopWrapper GetInstance()
        {
            if (pWrapper is null)
            {
                pWrapper = new PadCoopWrapper();
            }
            return pWrapper;        
        }

        /// <summary>
        /// Repeats the step Dispose(true) performs.
        /// </summary>
        unsafe private void Destroy()
        {
            Module1.delete(pUI, 8UL);
            GC.KeepAlive(this);
        }

        unsafe public void AddUI(PadCoopWrapperUI ui) 
        {
            // Duplicates aren't checked, so adding the same UI twice stores it twice.
            pNetUI.Add(ui);
            GC.KeepAlive(this);
        }

        unsafe public List<PadCoopWrapperUI> GetUI() 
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

        unsafe public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        unsafe private IPadCooperationBusiness* pBusiness = null;

        unsafe private IPadCooperationUI* pUI = null;

        private List<PadCoopWrapperUI> pNetUI;
    }
}
