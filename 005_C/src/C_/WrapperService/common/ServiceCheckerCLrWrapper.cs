/*
 * Provides one lazily created service-checker wrapper holding a list of managed UI listeners and
 * native business and UI pointers. Unlike the sibling wrappers, explicit disposal calls Destroy to
 * do its cleanup rather than deleting the pointer inline.
 */
using smart_share;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolleRa.CommonSpace
{
    public partial class ServiceCheckerCLrWrapper : IDisposable
    {
        private static ServiceCheckerCLrWrapper pWrapper_ = null;

        public static ServiceCheckerCLrWrapper GetInstance()
        {
            if (pWrapper_ is null)
            {
                pWrapper_ = new ServiceCheckerCLrWrapper();
            }
            return pWrapper_;
        }

        unsafe public void AddUI(IServiceCheckerWrapperUI ui) 
        {
            // Entries are appended without a duplicate check.
            pServiceUI_.Add(ui);
            GC.KeepAlive(this);
        }

        unsafe public List<IServiceCheckerWrapperUI> GetUI() 
        {
            return pServiceUI_;
        }

        /// <summary>
        /// Cleanup happens only on the explicit path; with false the method returns without
        /// touching native state.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                Destroy();
            }
        }

        unsafe public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        unsafe private IServiceCheckerBusiness* pBusiness_ = null;

        unsafe private IServiceCheckerUI* pUI_ = null;

        private List<IServiceCheckerWrapperUI> pServiceUI_;
    }
}
