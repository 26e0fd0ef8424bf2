/*
 * Serves one lazily created relay-message wrapper that stores a managed relay UI and holds native
 * relay-box business and UI pointers. SetRelayMessageUI overwrites the stored UI and
 * GetRelayMessageUI returns it. Explicit disposal passes the native UI pointer to Module1.delete,
 * the same step as Destroy.
 */
using smart_share;
using System;
using System.Runtime.InteropServices;

namespace SolleRa
{
    public class RelayMessageWrapper : IDisposable
    {
        /// <summary>
        /// Created on the first GetInstance call; later calls reuse it.
        /// </summary>
        private static RelayMessageWrapper pWrapper_ = null;

        unsafe private void Destroy()
        {
            Module1.delete(pUI_, 8UL);
            GC.KeepAlive(this);
        }

        public static RelayMessageWrapper GetInstance()
        {
            if (pWrapper_ is null)
            {
                pWrapper_ = new RelayMessageWrapper();
            }
            return pWrapper_;
        }

        unsafe public void SetRelayMessageUI(IRelayMessageWrapperUI ui)
        {
            pRelayUI_ = ui;
        }

        unsafe public IRelayMessageWrapperUI GetRelayMessageUI() 
        {
            return pRelayUI_;
        }

        /// <summary>
        /// False skips native cleanup.
        /// </summary>
        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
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

        unsafe private IRelayBoxBusiness* pBusiness_ = null;

        unsafe private IRelayBoxUI* pUI_ = null;

        /// <summary>
        /// Null until SetRelayMessageUI is called.
        /// </summary>
        private IRelayMessageWrapperUI pRelayUI_;
    }
}
