/*
 * Lazily creates one shared search-manager wrapper and hands it out through GetInstance. Its
 * cleanup methods are empty, so Dispose only stops finalization and keeps the instance alive until
 * that call ends. The native pointer field starts null.
 */
using smart_share;
using System;
using System.Runtime.InteropServices;

namespace SolleRa
{
    public class CLRSearchManagerWrapper : IDisposable
    {
        private static CLRSearchManagerWrapper clr_search_manager_wrapper_ = null;

        public static CLRSearchManagerWrapper GetInstance()
        {
            if (clr_search_manager_wrapper_ is null)
            {
                clr_search_manager_wrapper_ = new CLRSearchManagerWrapper();
            }
            return clr_search_manager_wrapper_;
        }

        private void Destroy()
        {
        }

        /// <summary>
        /// Both the true and the false path do nothing here.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
        }

        unsafe public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        unsafe private IShareSearchMgrBusiness* share_search_mgr_business_ = null;
    }
}
