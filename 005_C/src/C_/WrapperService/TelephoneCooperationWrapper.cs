/*
 * Holds one lazily created telephone-cooperation wrapper with a list of managed UI listeners and
 * native business and UI pointers. AddUI appends to the list and GetUI returns the list object
 * itself. Dispose(true) or Destroy passes the native UI pointer to Module1.delete, and Dispose
 * then suppresses finalization.
 */
using smart_share;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolleRa
{
    public class TelephoneCooperationWrapper : IDisposable
    {
        private static TelephoneCooperationWrapper teleWrapper = null;

        public static TelephoneCooperationWrapper GetInstance()
        {
            if (teleWrapper is null)
            {
                teleWrapper = new TelephoneCooperationWrapper();
            }
            return teleWrapper;        
        }

        unsafe private void Destroy()
        {
            Module1.delete(teleUI, 8UL);
            GC.KeepAlive(this);
        }

        unsafe public void AddUI(ITelephoneCooperationWrapperUI ui) 
        {
            teleNetUI.Add(ui);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Callers receive the live list, so adding or removing entries through it changes what the
        /// wrapper holds.
        /// </summary>
        unsafe public List<ITelephoneCooperationWrapperUI> GetUI() 
        {
            return teleNetUI;
        }
        
        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            // With false, nothing is freed.
            if(A_0)
            {
                
                    Module1.delete(teleUI, 8UL);
                    GC.KeepAlive(this);
            }
        }

        unsafe public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        unsafe private ITelephoneCooperationBusiness* teleBusiness = null;

        unsafe private ITelephoneCooperationUI* teleUI = null;

        private List<ITelephoneCooperationWrapperUI> teleNetUI;
    }
}
