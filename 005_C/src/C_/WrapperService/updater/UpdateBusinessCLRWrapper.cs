/*
 * Serves one lazily created update-business wrapper that stores a managed update UI wrapper and
 * holds native update business and UI pointers. The setter overwrites the stored UI wrapper and
 * the getter returns it, which is null until first set. Explicit disposal, like Destroy, passes
 * the native UI pointer to Module1.delete, and GC.KeepAlive keeps the wrapper reachable until that
 * call returns.
 */
using smart_share;
using System;
using System.Runtime.InteropServices;

namespace SolleRa
{
    public class UpdateBusinessCLRWrapper : IDisposable
    {
        private static UpdateBusinessCLRWrapper update_business_clr_wrapper_ptr_ = null;

        public static UpdateBusinessCLRWrapper GetInstance() 
        {
            if (update_business_clr_wrapper_ptr_ is null) 
            {
                update_business_clr_wrapper_ptr_ = new UpdateBusinessCLRWrapper();
            }
            return update_business_clr_wrapper_ptr_;
        }
        
        unsafe private void Destroy()
        {
            Module1.delete(update_ui_ptr_, 8UL);
            GC.KeepAlive(this);
        }

        unsafe public void SetUpdateUICLRWrapperPtr(UpdateUICLRWrapper update_ui_clr_wrapper_ptr) 
        {
            update_ui_clr_wrapper_ptr_ = update_ui_clr_wrapper_ptr;
        }

        public UpdateUICLRWrapper GetUpdateUICLRWrapperPtr() 
        {
            return update_ui_clr_wrapper_ptr_;
        }

        /// <summary>
        /// With false, no native state is freed.
        /// </summary>
        protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                
                    Module1.delete(update_ui_ptr_, 8UL);
                    GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Order matters: cleanup runs before SuppressFinalize.
        /// </summary>
        unsafe public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        unsafe private IUpdateBusiness* update_business_ptr_ = null;

        unsafe private IUpdateUI* update_ui_ptr_ = null;

        private UpdateUICLRWrapper update_ui_clr_wrapper_ptr_ = null;
    }
}
