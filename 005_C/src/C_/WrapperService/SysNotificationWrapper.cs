/*
 * Exposes one notification wrapper, reachable only through GetInstance because the constructor is
 * private. The status check always reports true, the repair handler does nothing, and disposal
 * only suppresses finalization.
 */
using System;
using System.Runtime.InteropServices;

namespace SolleRa
{
    public class SysNotificationWrapper : IDisposable
    {
        private static SysNotificationWrapper pWrapper = null;

        public static SysNotificationWrapper GetInstance()
        {
            if (pWrapper is null)
            {
                pWrapper = new SysNotificationWrapper();
            }
            return pWrapper;        
        }

        /// <summary>
        /// The result is marshalled to native callers as a single byte, 1 for true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HandleGetNotificationStatus()
        {
            return true;
        }

        /// <summary>
        /// Returns immediately with no effect.
        /// </summary>
        public void HandleRepairNotification() 
        {

        }

        private SysNotificationWrapper() 
        {
            
        }

        private void Destroy()
        {
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
        }

        unsafe public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        private ISysNotificationWrapperUI pNetUI;
    }
}
