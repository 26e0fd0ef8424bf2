/*
 * Keeps one lazily created mouse-trigger pad-share wrapper with a stored managed UI object and
 * native business and UI pointers. SetUI replaces the stored UI and GetUI returns it unchanged.
 * Disposing with true hands the native UI pointer to Module1.delete, as Destroy does.
 */
using smart_share;
using SolleRa.event_track_wrapper;
using System;
using System.Runtime.InteropServices;

namespace SolleRa
{
    public class MouseTriggerPadShareWrapper : IDisposable
    {
        private static MouseTriggerPadShareWrapper pWrapper = null;

        public static MouseTriggerPadShareWrapper GetInstance()
        {
            if (pWrapper is null)
            {
                pWrapper = new MouseTriggerPadShareWrapper();
            }
            return pWrapper;        
        }

        unsafe private void Destroy()
        {
            Module1.delete(pUI, 8UL);
            GC.KeepAlive(this);
        }

        unsafe public void SetUI(MouseTriggerPadShareWrapperUI ui) 
        {
            pNetUI = ui;
        }

        unsafe public MouseTriggerPadShareWrapperUI GetUI() 
        {
            return pNetUI;
        }
        
        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            // False leaves native state alone.
            if(A_0)
            {
                
                    Module1.delete(pUI, 8UL);
                    GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Runs the managed cleanup first, then calls SuppressFinalize so the runtime won't queue a
        /// finalizer for an object already cleaned up.
        /// </summary>
        unsafe public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        unsafe private IMouseTriggerPadShareBusiness* pBusiness = null;

        unsafe private IMouseTriggerPadShareUI* pUI = null;

        private MouseTriggerPadShareWrapperUI pNetUI;
    }
}
