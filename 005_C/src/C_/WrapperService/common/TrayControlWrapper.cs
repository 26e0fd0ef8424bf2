/*
 * Keeps one lazily created tray-control wrapper with a single managed UI object and native
 * business and UI pointers. Disposing with true, or calling Destroy, passes the native UI pointer
 * to Module1.delete and keeps the wrapper alive until that call returns.
 */
using smart_share;
using System;
using System.Runtime.InteropServices;

namespace SolleRa.CommonSpace
{
    public class TrayControlWrapper : IDisposable
    {
        private static TrayControlWrapper pWrapper = null;

        public static TrayControlWrapper GetInstance()
        {
            if (pWrapper is null)
            {
                pWrapper = new TrayControlWrapper();
            }
            return pWrapper;        
        }

        /// <summary>
        /// Despite its name, this replaces the single stored UI instead of adding one: calling it
        /// with A and then B leaves only B.
        /// </summary>
        unsafe public void AddUI(ITrayControlWrapperUI ui) 
        {
            pNetUI_ = ui;
        }

        unsafe public ITrayControlWrapperUI GetUI() 
        {
            return pNetUI_;
        }

        unsafe private void Destroy()
        {
            Module1.delete(pUI_, 8UL);
            GC.KeepAlive(this);
        }
        
        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if(A_0)
            {
                
                    Module1.delete(pUI_, 8UL);
                    GC.KeepAlive(this);
            }
        }

        unsafe public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        unsafe private ITrayControlBusiness* pBusiness_ = null;

        unsafe private ITrayControlUI* pUI_ = null;

        /// <summary>
        /// Null until AddUI runs.
        /// </summary>
        private ITrayControlWrapperUI pNetUI_;
    }
}
