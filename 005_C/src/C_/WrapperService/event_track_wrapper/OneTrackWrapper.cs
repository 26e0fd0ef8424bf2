/*
 * Wraps a native one-track business object, created once per constructor call; GetInstance lazily
 * builds one instance and reuses it.
 */
using event_track;
using System;

namespace SolleRa.event_track_wrapper
{
    public  class OneTrackWrapper
    {
        private static OneTrackWrapper pWrapper = null;

        public static OneTrackWrapper GetInstance()
        {
            if (pWrapper is null)
            {
                pWrapper = new OneTrackWrapper();
            }
            return pWrapper;
        }

        /// <summary>
        /// Public, so instances can also be built outside GetInstance, each creating its own native
        /// object.
        /// </summary>
        unsafe public OneTrackWrapper() 
        { 
            pBusiness_ = Module1.CreateOneTrackBussiness(); 
            GC.KeepAlive(this); 
        }

        unsafe private IOneTrackBussiness* pBusiness_ = null;
    }
}
